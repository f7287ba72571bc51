/*
 * Keeps WPF context menus in one dictionary keyed by a string ID, so a menu stored through the
 * indexer or AddNewItem can be read back through either.
 */
using DalviRel.I.Services.AppServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DalviRel.A.Services
{
    /// <summary>
    /// only a central manage or a register manager 
    /// </summary>
    public class ContextMenuManagerService : IContextMenuManagerService
    {
        #region

        private Dictionary<string, ContextMenu> contextMenuDict = new Dictionary<string, ContextMenu>();

        #endregion
        public ContextMenuManagerService() { }

        #region Public Imethod
        public ContextMenu this[string sID]
        {
            get
            {
                return contextMenuDict[sID];
            }

            set
            {
                // Goes through Dictionary.Add, so assigning an already registered ID throws rather
                // than replacing the menu.
                AddNewItem(sID, value);
            }
        }

        public void AddNewItem(string sID, ContextMenu menu)
        {
            contextMenuDict.Add(sID, menu);
        }

        public ContextMenu QueryItem(string sID)
        {
            // An unregistered ID throws KeyNotFoundException instead of returning null.
            return contextMenuDict[sID];
        }
        #endregion
    }
}
