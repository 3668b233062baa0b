// Stand-in for the game's agent base class.
namespace Agents;

public class Agent : UnityEngine.MonoBehaviour
{
}
