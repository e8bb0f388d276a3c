// Stand-in for SardonicMe.Perlib's PerlibJson: the same JSON store as Perlib. A name without a
// folder (SaveGameManager's "Temp_Delete") stays in memory; Open and Save leave it there.
using System.IO;

namespace SardonicMe.Perlib
{
    public class PerlibJson : Perlib
    {
        public PerlibJson(FileInfo file) : base(file)
        {
        }

        public PerlibJson(string file) : base(string.IsNullOrEmpty(Path.GetDirectoryName(file)) ? null : new FileInfo(file))
        {
        }
    }
}
