using Renci.SshNet;
using Renci.SshNet.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanrovel.OSLoader.LocalDownloadStrategies
{
    /// <summary>
    /// Private key whose host key algorithm list puts ssh-rsa last, leaving the other algorithms in
    /// their original order.
    /// </summary>
    public class PrivateKeyFileEx : PrivateKeyFile, IPrivateKeySource
    {
        public IReadOnlyCollection<HostAlgorithm> HostKeyAlgorithms { get; set; }

        /// <summary>
        /// Builds a new list instead of sorting in place, so the base class collection is never
        /// changed.
        /// </summary>
        private void SortHostKeys(IReadOnlyCollection<HostAlgorithm> baseHostKeyAlgorithms)
        {
            var algs = baseHostKeyAlgorithms.ToArray();
            var newOrder = new List<HostAlgorithm>();
            HostAlgorithm rsaAlg = null;

            foreach (var alg in algs)
            {
                if (alg.Name == "ssh-rsa")
                {
                    // Only an exact ssh-rsa entry is moved; if it appears more than once only the
                    // last one is kept.
                    rsaAlg = alg; // preferred host key algorithm is the last one
                                  // because supported host key algorithms by server
                                  //does not support rsa-sha-256/512 signature algorithm
                }
                else
                {
                    newOrder.Add(alg);
                }
            }

            if (rsaAlg != null)
            {
                newOrder.Add(rsaAlg);
            }

            // With no ssh-rsa entry the list keeps the same items in the same order.
            HostKeyAlgorithms = new List<HostAlgorithm>(newOrder);
        }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PrivateKeyFile"/> class.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is <c>null</c>.</exception>
        public PrivateKeyFileEx(Key key) : base(key)
        {
            // Every constructor reorders the list after the base class has loaded the key, so the
            // ordering never depends on which constructor is used.
            SortHostKeys(base.HostKeyAlgorithms);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrivateKeyFile"/> class.
        /// </summary>
        /// <param name="privateKey">Stream containing private key.</param>
        /// <exception cref="ArgumentNullException"><paramref name="privateKey"/> is <c>null</c>.</exception>
        public PrivateKeyFileEx(Stream privateKey) : base(privateKey)
        {
            SortHostKeys(base.HostKeyAlgorithms);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrivateKeyFile"/> class.
        /// </summary>
        /// <param name="fileName">The private key file.</param>
        /// <exception cref="ArgumentException">File does not exists.</exception>
        public PrivateKeyFileEx(string fileName) : base(fileName)
        {
            SortHostKeys(base.HostKeyAlgorithms);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrivateKeyFile"/> class.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="passPhrase">The pass phrase.</param>
        /// <exception cref="ArgumentNullException"><paramref name="fileName"/> is <c>null</c>.</exception>
        /// <exception cref="ArgumentException">File does not exists.</exception>
        public PrivateKeyFileEx(string fileName, string passPhrase) : base(fileName, passPhrase)
        {
            SortHostKeys(base.HostKeyAlgorithms);
        }

        public PrivateKeyFileEx(string fileName, string passPhrase, string certificateFileName)
         : base(fileName, passPhrase, certificateFileName)
        {
            SortHostKeys(base.HostKeyAlgorithms);
        }

        public PrivateKeyFileEx(Stream privateKey, string passPhrase)
         : base(privateKey, passPhrase)
        {
            SortHostKeys(base.HostKeyAlgorithms);
        }

        public PrivateKeyFileEx(Stream privateKey, string passPhrase, Stream certificate) 
         : base(privateKey, passPhrase, certificate)
        {
            SortHostKeys(base.HostKeyAlgorithms);
        }

        #endregion
    }
}
