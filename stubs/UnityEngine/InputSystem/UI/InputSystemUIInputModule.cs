// Part of the stand-in for the Unity engine: the Input System's UI input module (the client imports its namespace).
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour { }
}
