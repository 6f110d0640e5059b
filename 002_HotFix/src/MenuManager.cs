using UnityEngine;

/// <summary>Switches the app between its menus through the Animator on the same object.</summary>
public class MenuManager : MonoBehaviour
{
    public static MenuManager Instance;

    void Awake()
    {
        Instance = this;
    }

    public void PlaySwitch(string name)
    {
        GetComponent<Animator>().SetTrigger(name);
    }
}
