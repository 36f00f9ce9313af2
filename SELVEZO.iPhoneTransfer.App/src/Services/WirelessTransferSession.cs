/*
 * Holds the data passed into and out of a wireless upload session: an options record pairing a
 * destination directory with app settings, and three event argument types for per-file progress,
 * completion with its result, and failure with an error message. Each event type copies its
 * constructor arguments into get-only properties, so handlers cannot change them.
 */
using System;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.App.Services
{
    public sealed record WirelessSessionOptions(string DestinationDirectory, AppSettings Settings);

    public sealed class WirelessUploadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// The progress value is stored as given, with no range check or clamping here.
        /// </summary>
        public WirelessUploadProgressEventArgs(string fileName, double progress)
        {
            FileName = fileName;
            Progress = progress;
        }

        public string FileName { get; }
        public double Progress { get; }
    }

    public sealed class WirelessUploadCompletedEventArgs : EventArgs
    {
        public WirelessUploadCompletedEventArgs(string originalName, WirelessUploadResult result)
        {
            OriginalName = originalName;
            Result = result;
        }

        public string OriginalName { get; }
        public WirelessUploadResult Result { get; }
    }

    public sealed class WirelessUploadFailedEventArgs : EventArgs
    {
        public WirelessUploadFailedEventArgs(string fileName, string error)
        {
            FileName = fileName;
            Error = error;
        }

        public string FileName { get; }
        public string Error { get; }
    }
}
