// Stand-in for the panel's SDK (ModuleShared): settings stores, made of sections, that the panel changes by name.
using System.Reflection;

namespace ModuleShared
{
    public class SettingModifiedEventArgs : EventArgs
    {
    }

    public class SettingSectionStore
    {
        public event EventHandler<SettingModifiedEventArgs> SettingModified;

        internal void RaiseSettingModified() => SettingModified?.Invoke(this, new());
    }

    public class SettingStore
    {
        // The panel's change of a setting: sets it from its text, then raises its section's SettingModified.
        public void SetSetting(string section, string name, string value)
        {
            SettingSectionStore store = (SettingSectionStore)GetType().GetProperty(section).GetValue(this);
            PropertyInfo property = store.GetType().GetProperty(name);
            property.SetValue(store, Convert.ChangeType(value, property.PropertyType));
            store.RaiseSettingModified();
        }
    }
}
