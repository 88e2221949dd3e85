/*
 * Describes one file as a module record: the path-based constructor fills its name, MD5 checksum,
 * file version, numeric id and run value, then sets module to the key of a CommonMethod.dicModule
 * entry whose value matches run.
 */
namespace PELBETOR.Gas
{
    using System.Linq;

    public class EModule
    {
        public string module { get; set; } = "";

        public EModule () { }

        public EModule ( int noid, string pathFile, string run )
        {
            this.run = run;
            this.noid = noid;
            this.name = System.IO.Path.GetFileName(pathFile);
            this.md5checksum = CommonMethod.GetMD5Checksum(pathFile);
            var result = CommonMethod.dicModule.Where(pair => CommonMethod.EqualsIgnoreCase(pair.Value, this.run));
            // If no entry matches, module keeps its empty default; if several match, the first in
            // dicModule's enumeration order wins.
            if (result != null && result.Any())
            {
                this.module = result.First().Key;
            }
            this.version_file = CommonMethod.GetVersionStringFile(pathFile);
        }

        public string name { get; set; }
        public string folder { get; set; }
        public string version { get; set; }
        public string version_file { get; set; }
        public decimal noid { get; set; }
        public string run { get; set; }

        public string md5checksum { get; set; }
    }
}
