using System;
using System.IO;
using System.Threading;

namespace SeltaNix
{
    public sealed class PatchEntry
    {
        public string Path;
        public uint   Crc;
        /// <summary>
        /// Size is in bytes, and Osszeg adds these sizes to show the download total.
        /// </summary>
        public long   Size;
    }

    public sealed class Progress
    {
        private static int szamlalo;
        /// <summary>
        /// Interlocked keeps Seq unique and increasing even when Progress objects are created on
        /// several threads. Mutat relies on this order.
        /// </summary>
        public readonly int Seq = Interlocked.Increment(ref szamlalo);

        public string Phase;        // "check" | "download" | "done" | "error"
        public string Title;        // főcím
        public string Detail;       // egy sornyi segédsor
        public double Percent;      // 0..100, teljes állapot
        public long   DoneBytes;    // csak letöltésnél
        public long   TotalBytes;
        public double Speed;        // bájt/mp
        public int    FileIndex;    // hányadik fájlnál tart
        public int    FileCount;
    }
}
