using System.Collections.Generic;
using System.Reflection;

namespace BigPuzzleSDK
{
    // One loaded puzzle pack: its data, bundle, first network id and the
    // assemblies it brought.
    public class PuzzlePack
    {
        public string path, fileName, id, name, hash;
        public PuzzlePackData data;
        public string bundlePath;
        /// <summary>
        /// -1 means no start is set; Tickets.BeginPuzzle only moves the run for a value of 1000 or
        /// above.
        /// </summary>
        public int firstTicket = -1;
        public Dictionary<string, Assembly> assemblies = new Dictionary<string, Assembly>();
    }
}
