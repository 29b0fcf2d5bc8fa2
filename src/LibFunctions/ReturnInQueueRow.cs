using System;

namespace LibFunctions
{
    /// <summary>
    /// ReturnInQueueRow row
    /// </summary>
    public class ReturnInQueueRow : System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>Access Key</summary>
        public uint AccessKey;

        /// <summary> Filed AblageDateTime</summary>
        public DateTime AblageDateTime;

        /// <summary>Field OpenDateTime</summary>
        public DateTime OpenDateTime;

        /// <summary>Field RetryDateTime</summary>
        public DateTime RetryDateTime;

        /// <summary>Name of User </summary>
        public string UserName;

        /// <summary>Name of Device open the doc</summary>
        public string DeviceName;

        /// <summary> Table Background highlight </summary>
        public bool ShowSelectedBackground;

        #region Property 
        ///<summary>Date for Display </summary>
        public string AblageDateString => CysaTia.App.databaseManager.sDateTime(AblageDateTime);

        ///<summary>Date for Display </summary>
        public string OpenDateString => CysaTia.App.databaseManager.sDateTime(OpenDateTime);

        ///<summary>get Username </summary>
        public string sUserName => UserName;

        ///<summary>get Devicename </summary>
        public string sDeviceName => DeviceName;

        /// <summary>
        /// Markierung für Datenbanktabelle
        /// </summary>
        public bool bShowSelectedBackground
        {
            // Changes to the plain field bypass notification, and the UI does not see them.
            get => ShowSelectedBackground;
            set
            {
                // Raises the event only on an actual change.
                if (value != ShowSelectedBackground)
                {
                    ShowSelectedBackground = value;
                    NotifyPropertyChanged("bShowSelectedBackground");
                }
            }
        }

        #endregion

        /// <summary>
        /// PropertyChanged for Observable Collection 
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        #region Constructor

        /// <summary>
        /// Constuctor
        /// </summary>
        public ReturnInQueueRow()
        {
            // Only AccessKey is set explicitly; the DateTime fields keep their default of
            // DateTime.MinValue.
            AccessKey = 0;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="Entry">Queue-Entry</param>
        public ReturnInQueueRow(ReturnInQueueRow Entry)
        {
            // A null entry gives a row with AccessKey 0 and default fields.
            if (Entry == null)
                return;

            AccessKey = Entry.AccessKey;
            AblageDateTime = Entry.AblageDateTime;
            OpenDateTime = Entry.OpenDateTime;
            RetryDateTime = Entry.RetryDateTime;
            UserName = Entry.UserName;
            DeviceName = Entry.DeviceName;
            // The copy starts unhighlighted, whatever the source row showed.
            ShowSelectedBackground = false;
        }


        #endregion Constructors 
    }
}
