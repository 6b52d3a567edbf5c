using System;
using ni_dataplugin;
using TELRAVIK.USI;
using System.Xml;
using System.IO;

namespace uspPluginWrapper
{
    /// <summary>
    /// IRoot Implementation. No Coclass directive in here.
    /// </summary>
    class Root : IRoot
    {

        #region <Contruction>
        /// <summary>
        /// Contructor
        /// </summary>
        public Root()
        {
            // Created in the constructor so it is ready before any interface method runs.
            autoUsi = new AutoInit();
        }
        #endregion

        #region IDataPlugin Member

        AutoInit autoUsi;
        private TELRAVIK.USI.Tdm tdm_;
        private string pluginName_;

        /// <summary>
        /// Opens the file given via the filename. The USI process has already be initialized to
        /// provide the start for the data access.
        /// </summary>
        /// <param name="fileName"></param>
        public void Initialize(String fileName)
        {
            // A new Tdm is created on every call, so calling Initialize twice replaces the earlier
            // handle.
            tdm_ = new Tdm(96);
            // Uses pluginName_, which is still null if SetParameter has not been called yet.
            store_ = tdm_.Open(fileName, pluginName_, tUsiOpenMode.eUSI_OPENMODE_READONLY);
        }

        /// <summary>
        /// Closes the Usi store of the Usp file.
        /// </summary>
        public void Close()
        {
            // Every other member reads through tdm_, so none of them may be called after Close or
            // before Initialize.
            tdm_?.Close();
        }

        /// <summary>
        /// returns the title of the usi file
        /// </summary>
        /// <returns>the stored string. Returns an empty string if no title is available.</returns>
        public String GetTitle()
        {
            object o = tdm_.ElementGetPropertyValue(store_, Constants.title);
            // A null value or a bare object is treated as "no value" and returns an empty string,
            // never null.
            return ((o != null) && (o.GetType() != typeof(object))) == false
              ? ""
              : o.ToString();
        }

        /// <summary>
        /// Gets the author of the usi file
        /// </summary>
        /// <returns>the stored string. Returns an empty string if no author is available.</returns>
        public String GetAuthor()
        {
            object o = tdm_.ElementGetPropertyValue(store_, Constants.author);
            return ((o != null) && (o.GetType() != typeof(object))) == false
              ? ""
              : o.ToString();
        }

        /// <summary>
        /// Gets the DataTime of the usi file
        /// </summary>
        /// <returns>the stored date. Returns the default date if no datetime is available.</returns>
        public DateTime GetDate()
        {
            object o = tdm_.ElementGetPropertyValue(store_, Constants.datetime);
            // Any value that is not a DateTime, null included, falls back to default(DateTime).
            if (o is DateTime)
            {
                return (DateTime)o;
            }
            return default(DateTime);
        }

        /// <summary>
        /// Called to place the passed parameters in the class.
        /// </summary>
        /// <param name="paramString">[in] The parameter string as configured in plugin.ini file.</param>
        public void SetParameter(String paramString)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            // Fragment level allows several top-level elements, so a parameter string without a
            // single root still parses.
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            using (XmlReader reader = XmlReader.Create(new StringReader(paramString),
                  settings))
            {
                while (reader.Read())
                {
                    // Only matching elements are acted on; if pluginname occurs more than once,
                    // the last one wins.
                    if (reader.IsStartElement())
                    {
                        switch (reader.Name)
                        {
                            case Constants.pluginname:
                                // Takes only the element's text, so a pluginname holding child
                                // elements gives only the text before the first child.
                                pluginName_ = reader.ReadString();
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This method is called when the file is opended by the indexer.
        /// You should not do anything significant in this function as the executable 
        /// that is being run in this case only runs this method and Close(). Other methods 
        /// are never called. If you do perform significant operations your plugin will 
        /// significantly be felt by the client apps.
        /// </summary>
        /// <param name="reserved">Currently unused. Should be 0.</param>
        public void OpenedByIndexer(uint reserved)
        {

        }

        #endregion

        #region IRoot Member

        int store_;
        int[] groupIds_;

        /// <summary>
        /// Returns the number of channel groups of the store.
        /// </summary>
        /// <returns></returns>
        public uint GetNumberOfGroups()
        {
            // Refreshed on each call so the count and GetGroup read the same id array.
            Utils.InitRelation(tdm_, store_, Constants.channelgroups, ref groupIds_);
            return Convert.ToUInt32(groupIds_.Length);
        }

        /// <summary>
        /// The method returns an instance of a group object that is associated with this root object.
        /// </summary>
        /// <param name="groupIndex">ZERO based array index of group.</param>
        /// <returns></returns>
        public IGroup GetGroup(uint groupIndex)
        {
            Utils.InitRelation(tdm_, store_, Constants.channelgroups, ref groupIds_);
            if (groupIndex >= groupIds_.Length)
            {
                throw new Exception("Illegal group index!");
            }
            // Each call returns a new Group object for the same id, not a cached one.
            return new Group(tdm_, groupIds_[groupIndex]);
        }

        #endregion

        #region IProperties Member

        public string GetName()
        {
            object o = tdm_.ElementGetPropertyValue(store_, Constants.name);
            return ((o != null) && (o.GetType() != typeof(object))) == false
              ? ""
              : o.ToString();
        }

        public string GetDescription()
        {
            object o = tdm_.ElementGetPropertyValue(store_, Constants.description);
            return ((o != null) && (o.GetType() != typeof(object))) == false
              ? ""
              : o.ToString();
        }

        private String[] propNames_;

        public uint CountCustomProperties()
        {
            // The names array is rebuilt on each count, and GetCustomProperty indexes into it.
            Utils.InitCustomProperties(tdm_, store_, ref propNames_);
            return Convert.ToUInt32(propNames_.Length);
        }

        public uint GetCustomProperty(uint propertyIndex, ref string propertyName,
          ref object propertyValue)
        {
            // Refreshed again here so a call without a prior count still works on a filled array.
            Utils.InitCustomProperties(tdm_, store_, ref propNames_);

            return Utils.GetCustomProperty(tdm_, store_, propNames_, propertyIndex,
                ref propertyName, ref propertyValue);
        }
        #endregion
    }
}
