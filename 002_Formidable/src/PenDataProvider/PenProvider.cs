using Evmetix.Live.PenAccess.Client;
using Evmetix.Live.PenAccess.Common;
using Common.Logging;
using Formidable.FormidableCommunicator;
using System;

namespace Formidable.PenDataProvider
{
    /// <summary>
    /// Turns each docked pen into PenAttached, then PenUnlockRequired while it is locked, then
    /// PenDataAvailable with all its data; a pen still locked after PenUnlockRequired is not read.
    /// </summary>
    class PenProvider
    {
        private ILog logger = FormidableLogger.Logger;
        private PenDock penDock = new PenDock();

        public event Action<IPen> PenAttached;
        public event Action<IPen> PenUnlockRequired;
        public event Action<IPen, IPenData[]> PenDataAvailable;

        public PenProvider()
        {
            penDock.PenDocked += penDock_PenDocked;
        }

        public IFormidableCommunicator FormidableCommunicator { get; set; }

        /// <summary>
        /// Handles the pens that were docked before the provider was made.
        /// </summary>
        public void EnumeratePens()
        {
            foreach (IPen pen in penDock.GetDockedPens())
            {
                HandlePen(pen);
            }
        }

        public void disposePens()
        {
            penDock.Dispose();
        }

        private void penDock_PenDocked(IPen pen)
        {
            try
            {
                HandlePen(pen);
            }
            catch (Exception err)
            {
                logger.Error("PenProvider::PenDocked, unable to handle pen " + pen.GetId(), err);
            }
        }

        private void HandlePen(IPen pen)
        {
            PenAttached?.Invoke(pen);
            var security = pen as IPenSecurity;
            if (security != null && security.IsLocked)
            {
                PenUnlockRequired?.Invoke(pen);
                if (security.IsLocked)
                    return;
            }
            PenDataAvailable?.Invoke(pen, pen.GetPenData());
        }
    }
}
