using DalviRel.I.Services.AppServices;
using MYLibrary.Bindings.Commands;
using System.Collections.Generic;

namespace DalviRel.A.Services
{
    /// <summary>
    /// only a central manage or a register manager 
    /// </summary>
    public class CommandManagerService : ICommandManagerService
    {
        #region

        /// <summary>
        /// IDs are case-sensitive ordinal strings, and a null ID throws ArgumentNullException.
        /// </summary>
        private Dictionary<string, RelayCommand> commandDict = new Dictionary<string, RelayCommand>();

        #endregion
        public CommandManagerService() { }
        /// <summary>
        /// The proerty query the RelayCommand according the ID
        /// </summary>
        /// <param name="sID"></param>
        /// <returns></returns>
        public RelayCommand this[string sID]
        {
            // An ID that was never registered throws KeyNotFoundException; there is no null
            // fallback.
            get { return commandDict[sID]; }
            // Goes through Dictionary.Add, so assigning to an ID already registered throws
            // ArgumentException instead of replacing the command.
            set { AddNewItem(sID, value); }
        }
        #region Public Imethod
        public void AddNewItem(string sID, RelayCommand command)
        {
            commandDict.Add(sID, command);
        }

        public RelayCommand QueryItem(string sID)
        {
            return commandDict[sID];
        }
        #endregion
    }
}
