/*
 * Answers per-capability questions about an iOS build by mapping each one to feature names from
 * iOSFeatureChecks. It asks the base class's IsUsed whether any of those names is used. The
 * constructor passes all features and the checked files straight to the base class, which holds
 * that state.
 */
using System.Collections.Generic;
using NiceIO;
using PlayerBuildProgramLibrary;
using UnityEditor;

internal class iOSFeatureValidator : FeatureValidator
{
    public iOSFeatureValidator(IEnumerable<Feature> allFeatures, IEnumerable<NPath> featureCheckedFiles)
        : base(allFeatures, featureCheckedFiles)
    {
    }

    /// <summary>
    /// This is true if either ReplayKit start overload is used. It feeds both Camera and
    /// Microphone, so a build that uses only those calls reports both.
    /// </summary>
    private bool ReplaykitPossiblyUsingCameraOrMicrophone
    {
        get
        {
            // Test for these features only as last resort because they could
            // also refer to the ReplayKit Capture API.
            return IsUsed(iOSFeatureChecks.kReplayKitStartBroadcasting) || IsUsed(iOSFeatureChecks.kReplayKitStartRecording);
        }
    }

    public bool GameCenter => IsUsed(iOSFeatureChecks.kUnitySocial);
    public bool ReplayKit => IsUsed(iOSFeatureChecks.kReplayKit); // which could also use Camera or Microphone
    public bool StoreKit => IsUsed(iOSFeatureChecks.kStoreKit);
    public bool Location => IsUsed(iOSFeatureChecks.kLocationService);
    public bool Controller => IsUsed(iOSFeatureChecks.kInput);
    /// <summary>
    /// For example, with no WebCamTexture use but StartRecording used, Camera is true.
    /// </summary>
    public bool Camera => IsUsed(iOSFeatureChecks.kWebCamTexture) || ReplaykitPossiblyUsingCameraOrMicrophone;
    public bool Gyroscope => IsUsed(iOSFeatureChecks.kGyroscope);
    public bool Microphone => IsUsed(iOSFeatureChecks.kMicrophone) || ReplaykitPossiblyUsingCameraOrMicrophone;
    /// <summary>
    /// Use of either the notification type or the registration call turns this on.
    /// </summary>
    public bool RemoteNotifications => IsUsed(iOSFeatureChecks.kRemoteNotifications) || IsUsed(iOSFeatureChecks.kRegisterForNotifications);

    public bool IAd
    {
        get
        {
            // Use of any one of the three advertising members makes this true.
            return IsUsed(iOSFeatureChecks.kAdvertisingGetId)
                   || IsUsed(iOSFeatureChecks.kAdvertisingGetTrackingEnabled)
                   || IsUsed(iOSFeatureChecks.kAdvertisingRequestIdAsync);
        }
    }
    
    /// <summary>
    /// Reading either stylus angle getter counts as stylus use.
    /// </summary>
    public bool Stylus => IsUsed(iOSFeatureChecks.kStylusAzimuthAngle) || IsUsed(iOSFeatureChecks.kStylusAltitudeAngle);
}
