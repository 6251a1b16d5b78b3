/*
 * Sets the sidebar's visibility and highlight from one active service and one active tag. The
 * constructor copies three button groups into private lists. Apply then rewrites Visibility and
 * Style on every button each time it runs, so the last call fully decides the sidebar state. Style
 * keys are resolved through a function the caller supplies, which keeps resource lookup outside
 * this class.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace GmailBackupTool.UI.Navigation
{
    /// <summary>
    /// Pairs a sidebar button with the tag used for highlight matching and the service whose page
    /// it belongs to.
    /// </summary>
    public class SidebarNavigationItem
    {
        public SidebarNavigationItem(Button button, string tag, BackupServiceType service)
        {
            Button = button;
            Tag = tag;
            Service = service;
        }

        public Button Button { get; }
        public string Tag { get; }
        public BackupServiceType Service { get; }
    }

    public class SidebarNavigationState
    {
        private readonly List<Button> _generalButtons;
        private readonly List<Button> _serviceContextButtons;
        private readonly List<SidebarNavigationItem> _serviceItems;

        public SidebarNavigationState(
            IEnumerable<Button> generalButtons,
            IEnumerable<SidebarNavigationItem> serviceItems,
            IEnumerable<Button> serviceContextButtons)
        {
            // Because the sequences are copied, later changes to the caller's collections do not
            // affect which buttons Apply touches.
            _generalButtons = new List<Button>(generalButtons);
            _serviceItems = new List<SidebarNavigationItem>(serviceItems);
            _serviceContextButtons = new List<Button>(serviceContextButtons);
        }

        /// <summary>
        /// Yields general buttons, then service context buttons, then service item buttons, lazily
        /// on each enumeration.
        /// </summary>
        public IEnumerable<Button> AllButtons
        {
            get
            {
                foreach (var button in _generalButtons) yield return button;
                foreach (var button in _serviceContextButtons) yield return button;
                foreach (var item in _serviceItems) yield return item.Button;
            }
        }

        public void Apply(BackupServiceType activeService, string activeTag, Func<string, Style> styleResolver)
        {
            foreach (var button in _generalButtons)
            {
                button.Visibility = Visibility.Visible;
                button.Style = styleResolver(IsTag(button, activeTag) ? "NavButtonActiveStyle" : "NavButtonStyle");
            }

            foreach (var button in _serviceContextButtons)
            {
                // Context buttons appear whenever any service is active and collapse only for
                // None.
                button.Visibility = activeService == BackupServiceType.None
                    ? Visibility.Collapsed
                    : Visibility.Visible;
                button.Style = styleResolver(IsTag(button, activeTag) ? "NavButtonActiveStyle" : "NavButtonStyle");
            }

            foreach (var item in _serviceItems)
            {
                // Only items belonging to the active service stay visible; with None, every
                // service item collapses.
                item.Button.Visibility = item.Service == activeService
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // Service items match on their stored Tag, not on Button.Tag, so the two can
                // differ.
                item.Button.Style = styleResolver(string.Equals(item.Tag, activeTag, StringComparison.Ordinal)
                    ? "NavButtonActiveStyle"
                    : "NavButtonStyle");
            }
        }

        private static bool IsTag(Button button, string activeTag)
        {
            // A Tag that is not a string reads as null, so a null activeTag matches every button
            // with no string Tag.
            return string.Equals(button.Tag as string, activeTag, StringComparison.Ordinal);
        }
    }
}
