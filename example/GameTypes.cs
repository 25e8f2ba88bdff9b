// Stand-in for the game's own types that the mod finds by name: not the game itself.
using UnityEngine;

public enum ActorState { Standing, Running, Jumping, Falling, Climbing, Swimming, Driving, Unconscious, Dead }

// Postac gry.
public class Actor : MonoBehaviour
{
    public ActorState actorState;
    public bool isPunching;     // gniew (ClassifyFlag)
    public bool isGrabbing;     // wysilek
}

// Pilka.
public class Fans : MonoBehaviour { }
