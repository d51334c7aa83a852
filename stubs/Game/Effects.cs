// Stand-in for the game, written for this project: the components the plug-in looks for on effect
// prefabs, by type name. They hold only the fields that it reads and writes.
using UnityEngine;

public class ZNetView : MonoBehaviour { }

public class ZSFX : MonoBehaviour
{
    public float m_minDelay;
    public float m_maxDelay;
}

public class LightFlicker : MonoBehaviour
{
    public float m_fadeInDuration = 1f;
}

public class Aoe : MonoBehaviour { }

public class Projectile : MonoBehaviour { }

public class SpawnAbility : MonoBehaviour { }

public class Destructible : MonoBehaviour { }
