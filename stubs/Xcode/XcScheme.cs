// Stands in for Unity's Xcode API (XcScheme): sets attributes of an .xcscheme's LaunchAction (the run), leaving the rest of the file as it was.
using System.Text.RegularExpressions;

namespace UnityEditor.iOS.Xcode
{
    public class XcScheme
    {
        public enum MetalValidation
        {
            Disabled,
            Enabled
        }

        public enum FrameCaptureMode
        {
            Automatic,
            Metal,
            Disabled
        }

        string m_Text;

        public void ReadFromString(string text) => m_Text = text;

        public string WriteToString() => m_Text;

        public void SetBuildConfiguration(string name) => SetRunAttribute("buildConfiguration", name);

        public void SetMetalValidationOnRun(MetalValidation mode) => SetRunAttribute("enableGPUValidationMode", mode == MetalValidation.Disabled ? "1" : null);

        public void SetFrameCaptureModeOnRun(FrameCaptureMode mode) => SetRunAttribute("enableGPUFrameCaptureMode", mode switch
        {
            FrameCaptureMode.Metal => "1",
            FrameCaptureMode.Disabled => "3",
            _ => null
        });

        void SetRunAttribute(string name, string value)
        {
            var tag = Regex.Match(m_Text, @"<LaunchAction\b[^>]*>");
            if (!tag.Success)
                return;
            var attribute = new Regex($@"(\s+){name}\s*=\s*""[^""]*""");
            var separator = Regex.Match(tag.Value, @"^<LaunchAction(\s+)").Groups[1].Value;
            var equals = tag.Value.Contains(" = ") ? " = " : "=";
            var edited = attribute.IsMatch(tag.Value) ? attribute.Replace(tag.Value, value == null ? "" : $"${{1}}{name}{equals}\"{value}\"")
                : value == null ? tag.Value : tag.Value.Insert("<LaunchAction".Length, $"{(separator == "" ? " " : separator)}{name}{equals}\"{value}\"");
            m_Text = m_Text.Remove(tag.Index, tag.Length).Insert(tag.Index, edited);
        }
    }
}
