// Plain stand-in for Unity UI (assembly UnityEngine.UI): a text label and an input field, with
// nothing drawn.
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour { public string text { get; set; } }
    public class InputField : MonoBehaviour { }
}
