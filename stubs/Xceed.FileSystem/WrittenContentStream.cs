// Part of the Xceed FileSystem stand-in: a stream whose written content goes to its file when it is closed.
using System;
using System.IO;

namespace Xceed.FileSystem
{
    internal sealed class WrittenContentStream : MemoryStream
    {
        private readonly Action<byte[]> store;

        public WrittenContentStream(Action<byte[]> store)
        {
            this.store = store;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.store(this.ToArray());
            }

            base.Dispose(disposing);
        }
    }
}
