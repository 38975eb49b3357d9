/*
 * Keeps a Windows network share connected while the caller writes under a UNC directory.
 * NegotiateServerConnection adds a connection to the \\server\share part through mpr.dll and
 * returns an IDisposable whose Dispose cancels that connection. Null and non-UNC paths get a
 * disposable that does nothing, so callers can wrap any write in a using block.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace BraveNor.Utilities
{
    /// <summary>
    /// Connects a network share for the time a file is written to it.
    /// </summary>
    public static class ConnectNetwork
    {
        private const int ResourceTypeDisk = 1;

        /// <summary>
        /// The fields must keep this order and Unicode layout to marshal as NETRESOURCEW; being a
        /// class, it is passed by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NetResource
        {
            public int Scope;
            public int ResourceType = ResourceTypeDisk;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        /// <summary>
        /// For a UNC path (\\server\share\...) the share is connected with the current user's
        /// credentials until the result is disposed. Any other path connects nothing.
        /// </summary>
        public static IDisposable NegotiateServerConnection(string directory)
        {
            if (directory == null || !directory.StartsWith(@"\\"))
            {
                return new ShareConnection(null);
            }

            // Only the first two segments are kept: \\srv\reports\out\daily splits into srv,
            // reports, out and daily, giving \\srv\reports, while \\srv alone gives \\srv.
            string[] parts = directory.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            string share = @"\\" + string.Join(@"\", parts, 0, Math.Min(2, parts.Length));
            // With a null password and user name, the current user's credentials are used, and
            // flags 0 make the connection non-persistent.
            int result = WNetAddConnection2(new NetResource { RemoteName = share }, null, null, 0);
            if (result != 0)
            {
                // A nonzero result is a Win32 error code, carried in the exception.
                throw new Win32Exception(result, "Cannot connect to " + share);
            }
            return new ShareConnection(share);
        }

        private sealed class ShareConnection : IDisposable
        {
            private string share;

            public ShareConnection(string share)
            {
                this.share = share;
            }

            public void Dispose()
            {
                if (share != null)
                {
                    // Force true drops the connection even with files open on it.
                    WNetCancelConnection2(share, 0, true);
                    // Clearing the share makes a second Dispose do nothing.
                    share = null;
                }
            }
        }
    }
}
