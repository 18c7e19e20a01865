/*
 * Adds nothing to LocalPlayer, so it inherits all of its frame and network handling.
 */
using System;

[Serializable]
public class EditorPlayer : LocalPlayer
{
}
