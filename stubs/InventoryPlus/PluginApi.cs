// Stand-in for the plug-in API of the Inventory Plus host program (namespace InventoryPlusPlugIn).
// It holds only the members that AIPurchaseEntryPlugin offers its host; the host itself is not rebuilt.
using System;
using System.Collections.Generic;

namespace InventoryPlusPlugIn
{
    /// <summary>
    /// Where the host places a plug-in's entry.
    /// </summary>
    public enum PluginType
    {
        GUITasks,
        Purchases
    }

    /// <summary>
    /// What a plug-in hands back to the host; param carries the payload.
    /// </summary>
    public class PluginEventArgs : EventArgs
    {
        public PluginType pluginType { get; set; }
        public object param { get; set; }
    }

    /// <summary>
    /// The contract the host imports through MEF.
    /// </summary>
    public interface IVisualPlugin
    {
        string Name { get; set; }
        string Connection { get; set; }
        byte[] image { get; }
        List<PluginType> Extention { get; }
        object param { get; set; }
        int Permission { get; }
        event EventHandler<PluginEventArgs> RaisePluginEvent;
        void Proc();
        void Func(dynamic paramIn);
        object GetView();
        object GetView(dynamic paramIn);
    }
}
