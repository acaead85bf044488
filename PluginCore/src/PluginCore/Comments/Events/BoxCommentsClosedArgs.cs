/*
 * Event data carrying two flags, ReloadRequired and ProjectChanged.
 */
using System;

namespace PluginCore.Comments.Events
{
    public class BoxCommentsClosedArgs : EventArgs
    {
        public bool ReloadRequired;
        public bool ProjectChanged;
    }
}
