/*
 * Fills brace-delimited placeholder tokens in a launch screen template string with a background
 * colour and image sizes. The two public methods differ only in the size they pass: the relative
 * variant uses the Relative* fractions, and the constant variant uses the fixed sizes. An iPad
 * idiom fills one "iPad" image, and any other idiom fills a "portrait" and a "landscape" image.
 * Fill does the substitution for both.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace UnityEditor.iOS
{
    public static class LaunchScreenUpdater
    {
        public class XibWithBackgroundData
        {
            public int iPhoneLandscapeHeight, iPhoneLandscapeWidth, iPhonePortraitHeight, iPhonePortraitWidth, iPadHeight, iPadWidth;
            public float iPhonePortraitRelativeHorizontalSize, iPhoneLandscapeRelativeVerticalSize, iPadRelativeVerticalSize;
            public float iPhonePortraitHorizontalSize, iPhoneLandscapeVerticalSize, iPadVerticalSize;
            public Color background;
        }

        public static string UpdateStringForBackgroundRelative(string template, XibWithBackgroundData d, ImageIdiom idiom) => idiom == ImageIdiom.iPad
            ? Fill(template, d.background, ("iPad", d.iPadRelativeVerticalSize, d.iPadWidth, d.iPadHeight))
            : Fill(template, d.background, ("portrait", d.iPhonePortraitRelativeHorizontalSize, d.iPhonePortraitWidth, d.iPhonePortraitHeight),
                ("landscape", d.iPhoneLandscapeRelativeVerticalSize, d.iPhoneLandscapeWidth, d.iPhoneLandscapeHeight));

        public static string UpdateStringForBackgroundConstant(string template, XibWithBackgroundData d, ImageIdiom idiom) => idiom == ImageIdiom.iPad
            ? Fill(template, d.background, ("iPad", d.iPadVerticalSize, d.iPadWidth, d.iPadHeight))
            : Fill(template, d.background, ("portrait", d.iPhonePortraitHorizontalSize, d.iPhonePortraitWidth, d.iPhonePortraitHeight),
                ("landscape", d.iPhoneLandscapeVerticalSize, d.iPhoneLandscapeWidth, d.iPhoneLandscapeHeight));

        /// <summary>
        /// Channels become 0..1 fractions, e.g. R=255 gives 1 and R=51 gives 0.2. Each image adds
        /// three tokens named after it, e.g. {portraitSize}, {portraitWidth} and {portraitHeight}.
        /// </summary>
        static string Fill(string template, Color c, params (string name, float size, int width, int height)[] images)
        {
            var values = new List<(string, object)> { ("red", c.R / 255f), ("green", c.G / 255f), ("blue", c.B / 255f), ("alpha", c.A / 255f) };
            foreach (var (name, size, width, height) in images)
                values.AddRange(new (string, object)[] { (name + "Size", size), (name + "Width", width), (name + "Height", height) });
            // The replacement is plain text, so every occurrence of a known token changes and
            // unknown tokens stay as written. The invariant culture gives "." decimals, e.g. 0.5
            // rather than 0,5.
            foreach (var (key, value) in values)
                template = template.Replace("{" + key + "}", Convert.ToString(value, CultureInfo.InvariantCulture));
            return template;
        }
    }
}
