/*
 * Asset holding the skin list that Player indexes by the saved skin number.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu]
public class PlayerSkinsSettings: ScriptableObject
{
    public List<Skin> Skins;
}
