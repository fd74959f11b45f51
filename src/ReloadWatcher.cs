/*
 * Unity component whose Update runs ReloadTracker.Tick every frame. It routes any exception to
 * HookError and disables itself once the plugin is dead.
 */
using System;
using UnityEngine;

namespace TacticalReload;

public sealed class ReloadWatcher : MonoBehaviour
{
    private void Update()
    {
        try
        {
            ReloadTracker.Tick();
        }
        catch (Exception e)
        {
            Plugin.HookError("换弹结束检测", e);
        }

        if (Plugin.Dead)
        {
            enabled = false;
        }
    }
}
