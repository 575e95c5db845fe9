/*
 * Copies one map zone's default colour grading onto the GradeMarker on the same object at start,
 * blocking while it loads the shared references asset, then picking Default or Act 3 settings.
 */
using TeamCherry;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Architect.Behaviour.Utility;

/// <summary>
/// A dumb copy of gradients to at least make rooms feel alive in other scenes.
/// </summary>
public class CustomGradeMarker : MonoBehaviour
{
    public GlobalEnums.MapZone mapZone = GlobalEnums.MapZone.MOSSWAY_UPPER;

    //0 = normal, 1 = Act 3, 2 = Act 3 only while the black thread world is active.
    public int act3 = 0;

    /// <summary>
    /// Each flag gates only its own field; the three colour channel curves below are copied
    /// regardless.
    /// </summary>
    public bool setAmbientColour = false;
    public bool setAmbientIntensity = false;
    public bool setHeroLight = false;
    public bool setSaturation = false;

    private void Start()
    {
        var handle = Addressables.LoadAssetAsync<References>("ReferencesData");

        References ReferencesData = handle.WaitForCompletion();

        // For example, act3 = 2 while blackThreadWorld is false selects Default; any act3 value
        // other than 1 or 2 also selects Default.
        SceneManagerSettings setting = ReferencesData.sceneDefaultSettings.GetMapZoneSettingsRuntime(mapZone, act3 == 1 || (act3 == 2 && PlayerData.instance.blackThreadWorld) ? SceneManagerSettings.Conditions.Act3 : SceneManagerSettings.Conditions.Default);

        Addressables.Release(handle);

        // A GradeMarker must already sit on this object.
        GradeMarker gradeMarker = GetComponent<GradeMarker>();
        if (setSaturation) gradeMarker.saturation = setting.saturation;
        if (setHeroLight) gradeMarker.heroLightColor = setting.heroLightColor;
        if (setAmbientIntensity) gradeMarker.ambientIntensity = setting.defaultIntensity;
        if (setAmbientColour) gradeMarker.ambientColor = setting.defaultColor;
        // Building new curves from the keys gives the marker its own curve objects rather than the
        // settings' curves.
        gradeMarker.redChannel = new AnimationCurve(setting.redChannel.keys);
        gradeMarker.blueChannel = new AnimationCurve(setting.blueChannel.keys);
        gradeMarker.greenChannel = new AnimationCurve(setting.greenChannel.keys);
    }
}
