// Stand-in for the game's player avatar and the parts of it the plug-in reads or patches.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public bool isLocal;
    public string steamID;
    public Vector3 clientPositionCurrent;
    public PlayerHealth playerHealth;
}

public class PlayerHealth : MonoBehaviour
{
    public Material bodyMaterial;
    public Material eyeMaterial;
    public Material pupilMaterial;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Vector3 visualPosition;

    /// <summary>
    /// The drawn avatar glides toward the avatar: its own transform when local or alone, else the
    /// position last sent by its owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (playerAvatar == null) return;
        Vector3 target = playerAvatar.isLocal || !SemiFunc.IsMultiplayer() ? playerAvatar.transform.position : playerAvatar.clientPositionCurrent;
        visualPosition = Vector3.Lerp(visualPosition, target, 12f * Time.deltaTime);
        transform.position = visualPosition;
    }
}
