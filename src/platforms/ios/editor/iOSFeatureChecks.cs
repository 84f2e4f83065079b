/*
 * Builds the list of iOS script features to look for, each named by a type or namespace, or by a
 * Type::member string. It also adds extra entries that carry a warning message when a privacy
 * usage description in the player build config is null or empty. The config is given at
 * construction but is read only when Features is enumerated.
 */
using System.Collections;
using System.Collections.Generic;
using NiceIO;

using PlayerBuildProgramLibrary;
using UnityEditor;

internal class iOSFeatureChecks : FeatureChecks
{
    /// <summary>
    /// Source of the camera, location and microphone usage description strings. Its values are
    /// taken each time Features is enumerated, not when this object is built.
    /// </summary>
    iOSPlayerBuildConfig m_Config;

    public iOSFeatureChecks(iOSPlayerBuildConfig config)
    {
        m_Config = config;
    }

    public FeatureValidator Validator { get; set; }

    /// <summary>
    /// Feature names: a bare name stands for a namespace or type, and the Type::member form names a
    /// single method or property getter. The two ReplayKit start entries also include the opening
    /// of a parameter list.
    /// </summary>
    public const string kUnitySocial = "Unity.Social";
    public const string kLocationService = "UnityEngine.LocationService";
    public const string kReplayKit = "UnityEngine.Apple.ReplayKit";
    public const string kStoreKit = "UnityEngine.iOS.Device::RequestStoreReview";
    public const string kInput = "UnityEngine.Input";
    public const string kWebCamTexture = "UnityEngine.WebCamTexture";
    public const string kGyroscope = "UnityEngine.Gyroscope";
    public const string kMicrophone = "UnityEngine.Microphone";
    public const string kRemoteNotifications = "UnityEngine.iOS.RemoteNotification";
    public const string kRegisterForNotifications = "UnityEngine.iOS.NotificationServices::RegisterForNotifications";
    public const string kStylusAzimuthAngle = "UnityEngine.Touch::get_azimuthAngle";
    public const string kStylusAltitudeAngle = "UnityEngine.Touch::get_altitudeAngle";
    public const string kAdvertisingGetId = "UnityEngine.iOS.Device::get_advertisingIdentifier";
    public const string kAdvertisingGetTrackingEnabled = "UnityEngine.iOS.Device::get_advertisingTrackingEnabled";
    public const string kAdvertisingRequestIdAsync = "UnityEngine.Application::RequestAdvertisingIdentifierAsync";
    public const string kReplayKitStartBroadcasting = "ReplayKit::StartBroadcasting(UnityEngine.Apple.ReplayKit.ReplayKit/BroadcastStatusCallback,System.Boolean";
    public const string kReplayKitStartRecording = "ReplayKit::StartRecording(System.Boolean";

    /// <summary>
    /// This is an iterator, so every enumeration runs the body again and checks the config afresh.
    /// </summary>
    public override IEnumerable<Feature> Features
    {
        get
        {
            // Seventeen names are yielded first, one for each constant and none with a message.
            yield return new Feature(kAdvertisingGetId);
            yield return new Feature(kAdvertisingGetTrackingEnabled);
            yield return new Feature(kAdvertisingRequestIdAsync);
            yield return new Feature(kGyroscope);
            yield return new Feature(kInput);
            yield return new Feature(kLocationService);
            yield return new Feature(kMicrophone);
            yield return new Feature(kRegisterForNotifications);
            yield return new Feature(kRemoteNotifications);
            yield return new Feature(kReplayKit);
            yield return new Feature(kReplayKitStartBroadcasting);
            yield return new Feature(kReplayKitStartRecording);
            yield return new Feature(kStoreKit);
            yield return new Feature(kStylusAltitudeAngle);
            yield return new Feature(kStylusAzimuthAngle);
            yield return new Feature(kUnitySocial);
            yield return new Feature(kWebCamTexture);
                    
            // A second entry with the same name, now with a message, appears only when the
            // matching description is null or empty. With all three descriptions empty the
            // sequence holds 20 entries, and with none empty it holds 17.
            if (string.IsNullOrEmpty(m_Config.CameraUsageDescription))
                yield return new Feature(kWebCamTexture, 
                    "WebCamTexture class is used but Camera Usage Description is empty in Player Settings.");

            if (string.IsNullOrEmpty(m_Config.LocationUsageDescription))
                yield return new Feature(kLocationService, 
                    "LocationService class is used but Location Usage Description is empty in Player Settings.");

            if (string.IsNullOrEmpty(m_Config.MicrophoneUsageDescription))
                yield return new Feature(kMicrophone,
                    "Microphone class is used but Microphone Usage Description is empty in Player Settings.");
        }
    }
}
