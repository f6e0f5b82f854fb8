using System;

namespace _lorvaVia_Extended.Services
{
    /// <summary>
    /// Queued command for the device; TTL holds its time to live, the rest is stored as given.
    /// </summary>
    class WriteJob
    {
        public Char identifier;
        public byte options;
        public byte[] buffer;
        public byte length;
        public byte TTL; //Time to live for write jobs
    }
}
