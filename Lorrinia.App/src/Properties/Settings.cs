/*
 * Gives the generated settings class a public parameterless constructor and two empty handler
 * methods, which nothing in this class attaches to any event.
 */
namespace Lorrinia.App.Properties {
    
    internal sealed partial class Settings {
        
        public Settings() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
    }
}
