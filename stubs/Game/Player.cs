// Stand-in for the game's player (Assembly-CSharp), written for this project: avatar, health and tumble.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isDisabled;
    public bool deadSet;
    public bool isLocal;
    public string playerName;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PhotonView photonView;

    public static PlayerAvatar Create(string name, Vector3 position, bool local)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        PhotonView view = go.AddComponent<PhotonView>();
        PhotonNetwork.AllocateViewID(view);
        // In PUN 2, IsMine is read-only and PUN sets it from the view's owner and the local
        // player. Here it is assigned directly, so whether the avatar counts as locally owned
        // follows only the local argument.
        view.IsMine = local;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.photonView = view;
        avatar.playerName = name;
        avatar.isLocal = local;
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.tumble = go.AddComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.height = 1.8f;
        body.radius = 0.35f;
        if (local) instance = avatar;
        return avatar;
    }

    public void TumbleStop() => tumble.StopTumble();

    /// The player dies: disabled and marked dead, as the game does when health reaches 0.
    public void PlayerDeath()
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        Debug.Log("[Player] " + playerName + " died.");
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public bool dead;
    public PlayerAvatar playerAvatar;

    /// Damage dealt to this player by something else (an enemy, an explosion).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool _ignoreInvincible)
    {
        Hurt(damage, savingGrace, enemyIndex);
    }

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (dead || damage <= 0) return;
        health = Mathf.Max(0, health - damage);
        Debug.Log("[Player] " + playerAvatar.playerName + " took " + damage + " damage, health " + health + ".");
        if (health <= 0)
        {
            dead = true;
            playerAvatar.PlayerDeath();
        }
    }
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public bool isTumbling;
    private float _overrideUntil;

    public void TumbleOverrideTime(float time)
    {
        isTumbling = true;
        _overrideUntil = Mathf.Max(_overrideUntil, Time.time + time);
    }

    public void StopTumble()
    {
        isTumbling = false;
        _overrideUntil = 0f;
    }

    private void Update()
    {
        if (isTumbling && Time.time >= _overrideUntil) isTumbling = false;
    }
}
