/*
 * Holds an application's name, version and package family name; the public constructor fills all
 * three, while the internal one leaves them null.
 */
namespace McfSdkLib.Models
{
    public class ApplicationInfo
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public string PackageFamilyName { get; set; }

        internal ApplicationInfo()
        {
        }

        public ApplicationInfo(string name, string version, string packageFamilyName)
        {
            Name = name;
            Version = version;
            PackageFamilyName = packageFamilyName;
        }

        public override string ToString()
        {
            // Null parts concatenate as empty text, so a missing version still yields the labels
            // with nothing between them.
            return Name + " Version: " + Version + " PackageFamilyName: " + PackageFamilyName;
        }
    }
}
