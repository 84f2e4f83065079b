/*
 * Fixed tables of the app icon and tvOS launch image variants. Each entry pairs an idiom and a
 * scale with the file name used in the Xcode project. Icon's constructor is private, so new icons
 * can only be created inside the class, as its types table does. Icon file names are formatted
 * with the invariant culture.
 */
using System;
using System.Globalization;

namespace UnityEditor.iOS
{
    public enum ImageIdiom
    {
        iPhone,
        iPad,
        iOSMarketing,
        AppleTV
    }

    public class Icon
    {
        public string xcodefile;
        public float width;
        public float height;
        public int scale;
        public ImageIdiom idiom;

        Icon(ImageIdiom idiom, float size, int scale)
        {
            this.idiom = idiom;
            // Icons are square, so one size sets both width and height.
            width = height = size;
            this.scale = scale;
            xcodefile = String.Format(CultureInfo.InvariantCulture, "Icon-{0}-{1}@{2}x.png", idiom, size, scale);
        }

        /// <summary>
        /// There are 18 entries: iPhone 20/29/40/60 at 2x and 3x, iPad 20/29/40/76 at 1x and 2x,
        /// iPad 83.5 at 2x only, and marketing 1024 at 1x.
        /// </summary>
        public static readonly Icon[] types =
        {
            new Icon(ImageIdiom.iPhone, 20, 2), new Icon(ImageIdiom.iPhone, 20, 3),
            new Icon(ImageIdiom.iPhone, 29, 2), new Icon(ImageIdiom.iPhone, 29, 3),
            new Icon(ImageIdiom.iPhone, 40, 2), new Icon(ImageIdiom.iPhone, 40, 3),
            new Icon(ImageIdiom.iPhone, 60, 2), new Icon(ImageIdiom.iPhone, 60, 3),
            new Icon(ImageIdiom.iPad, 20, 1), new Icon(ImageIdiom.iPad, 20, 2),
            new Icon(ImageIdiom.iPad, 29, 1), new Icon(ImageIdiom.iPad, 29, 2),
            new Icon(ImageIdiom.iPad, 40, 1), new Icon(ImageIdiom.iPad, 40, 2),
            new Icon(ImageIdiom.iPad, 76, 1), new Icon(ImageIdiom.iPad, 76, 2),
            new Icon(ImageIdiom.iPad, 83.5f, 2),
            new Icon(ImageIdiom.iOSMarketing, 1024, 1),
        };
    }

    public class SplashScreen
    {
        public string xcodeFile;
        public ImageIdiom idiom;
        public string defaultSource;
        public bool isPortrait;
        public string minOsVersion;
        public string subtype;
        public int scale;

        /// <summary>
        /// Two tvOS launch images at 1x and 2x with different minimum OS versions. isPortrait and
        /// subtype keep their defaults, false and null.
        /// </summary>
        public static readonly SplashScreen[] tvOSTypes =
        {
            new SplashScreen { xcodeFile = "LaunchImage-tv.png", defaultSource = "LaunchImage-tv-default.png", idiom = ImageIdiom.AppleTV, minOsVersion = "9.0", scale = 1 },
            new SplashScreen { xcodeFile = "LaunchImage-tv@2x.png", defaultSource = "LaunchImage-tv-default@2x.png", idiom = ImageIdiom.AppleTV, minOsVersion = "11.0", scale = 2 },
        };
    }
}
