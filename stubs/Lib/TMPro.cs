// Plain stand-in for the TextMeshPro input field the plugin checks for focus, for local runs and tests.
namespace TMPro
{
    public class TMP_InputField : UnityEngine.Component { public string text = ""; }
}
