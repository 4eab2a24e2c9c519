using Evmetix.Live.PenAccess.Client;
using Evmetix.Live.PenAccess.Common;
using Common.Logging;
using Formidable.FormidableCommunicator;
using System;
using System.Threading;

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
        /// Hands the pens that were docked before the provider was made to a thread of their own,
        /// like docked ones, so a pen that asks for its password does not hold up the caller.
        /// </summary>
        public void EnumeratePens()
        {
            IPen[] pens = penDock.GetDockedPens();
            ThreadPool.QueueUserWorkItem(state => Array.ForEach(pens, penDock_PenDocked));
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
