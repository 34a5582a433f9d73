/*
 * Carries one progress report for a firmware update event: a completion percentage, a status
 * message and whether the update failed.
 */
using System;

namespace Keysight.FirmwareUpdate
{
    public class FirmwareUpdateProgressEventArgs : EventArgs
    {
        public float Percentage;
        public string Message;
        public bool Failed;

        public FirmwareUpdateProgressEventArgs(float Percentage, string Message, bool Failed)
        {
            this.Percentage = Percentage;
            this.Message = Message;
            this.Failed = Failed;
        }
    }
}
