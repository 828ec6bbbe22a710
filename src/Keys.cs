/*
 * Reports a press only on the frame the main key goes down with all its modifiers held; an unset
 * main key never fires.
 */
using System.Linq;
using UnityEngine;
using BepInEx.Configuration;

namespace BrileRio
{
  // A shared way to read a config key, so a modifier (SHIFT/CTRL/ALT) can ride along with the main key.
  public static class Keys
  {
    public static bool Down(KeyboardShortcut k)
    {
      if (k.MainKey == KeyCode.None) return false;
      return Input.GetKeyDown(k.MainKey) && k.Modifiers.All(Input.GetKey);
    }
  }
}
