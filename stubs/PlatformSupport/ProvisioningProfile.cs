// Stands in for UnityEditor.PlatformSupport's provisioning profile reader (the editor's iOS support).
using System;
using System.IO;
using System.Text;
using Claunia.PropertyList;

namespace UnityEditor.PlatformSupport
{
    public enum ProvisioningProfileType
    {
        Automatic,
        Development,
        Distribution
    }

    public class ProvisioningProfile
    {
        public ProvisioningProfileType type;

        public static ProvisioningProfile FindLocalProfileByUUID(string uuid, string dir)
        {
            if (String.IsNullOrEmpty(uuid))
                return null;
            dir ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "MobileDevice", "Provisioning Profiles");
            var path = Path.Combine(dir, uuid + ".mobileprovision");
            if (!File.Exists(path))
                return null;

            var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
            var start = text.IndexOf("<?xml", StringComparison.Ordinal);
            var end = text.IndexOf("</plist>", start, StringComparison.Ordinal) + "</plist>".Length;
            var plist = (NSDictionary)PropertyListParser.Parse(Encoding.Latin1.GetBytes(text.Substring(start, end - start)));
            var getTaskAllow = (plist.ObjectForKey("Entitlements") as NSDictionary)?.ObjectForKey("get-task-allow") as NSNumber;
            var development = plist.ContainsKey("ProvisionedDevices") || (getTaskAllow?.ToBool() ?? false);
            return new ProvisioningProfile { type = development ? ProvisioningProfileType.Development : ProvisioningProfileType.Distribution };
        }
    }
}
