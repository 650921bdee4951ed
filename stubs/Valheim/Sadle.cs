// Stand-in for the game's Sadle: the saddle on a creature, with the seat a rider attaches to.
using UnityEngine;

public class Sadle : MonoBehaviour
{
    public Transform m_attachPoint;

    /// <summary>The creature wearing the saddle.</summary>
    public Character GetCharacter()
    {
        return GetComponentInParent<Character>();
    }

    /// <summary>Whether a player sits on the seat.</summary>
    public bool HaveValidUser()
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            Player player = c as Player;
            if (player && player.IsAttached() && player.GetAttachPoint() == m_attachPoint) return true;
        }
        return false;
    }
}
