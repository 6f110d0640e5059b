using UnityEngine;

/// <summary>
/// The app's build settings, set like any serialized field by the scene. UserManagerImpl reads the
/// fields by reflection under these names.
/// </summary>
public class UpdateManager : MonoBehaviour
{
    public static UpdateManager Instance;

    public int AppVerison = 1;
    bool _online = true;
    bool _unreal;
    bool _en;
    string _webSite = "CN";
    string _locale = "en_US";

    void Awake()
    {
        Instance = this;
    }

    /// <summary>The name of the eWebSite member for the chosen site.</summary>
    public static string GetWebSite() => Instance._webSite;

    /// <summary>The name of the eLocale member for the chosen language.</summary>
    public static string GetLocale() => Instance._locale;
}
