/*
 * Holds one poll as a plain data object. It carries an id, a question, four answer options and the
 * time the poll was added, each behind a get/set property with no checks. The data layer fills it
 * either through the full constructor from a database row, or leaves it at the defaults to stand
 * for "nothing found".
 */
using System;

namespace pollLogicalLayer.LogicalLayer.BL
{
    public class PollServiceBO
    {
        #region Properties

        /// <summary>
        /// Backing fields; the properties below read and write them directly, so any value,
        /// including null, can be stored.
        /// </summary>
        private int _id;
        private string _question;
        private string _option1;
        private string _option2;
        private string _option3;
        private string _option4;
        private DateTime _dateAdded;

        #endregion Properties

        #region Constructor

        /// <summary>
        /// These defaults are what callers receive when a lookup matches no row: id 0 and empty
        /// strings.
        /// </summary>
        public PollServiceBO()
        {
            _id = 0;
            _question = string.Empty;
            _option1 = string.Empty;
            _option2 = string.Empty;
            _option3 = string.Empty;
            _option4 = string.Empty;
            // Takes the local clock time at construction, so two default objects built at
            // different moments differ only in this value.
            _dateAdded = DateTime.Now;
        }

        /// <summary>
        /// Assigns every argument as given, with no null or range checks, so a null option from the
        /// caller stays null.
        /// </summary>
        public PollServiceBO(
                        int ID,
                        string question, string option1, 
                        string option2, string option3,
                        string option4, DateTime dateAdded)
        {
            _id = ID;
            _question = question;
            _option1 = option1;
            _option2 = option2;
            _option3 = option3;
            _option4 = option4;
            _dateAdded = dateAdded;
        }


        #endregion

         #region Public Methods

        /// <summary>
        /// Exposes the id field unchanged; the lower-case option and date property names are the
        /// public names callers bind to.
        /// </summary>
        public int ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Question
        {
            get { return _question; }
            set { _question = value; }
        }


        public string option1
        {
            get { return _option1; }
            set { _option1 = value; }
        }

        public string option2
        {
            get { return _option2; }
            set { _option2 = value; }
        }

        public string option3
        {
            get { return _option3; }
            set { _option3 = value; }
        }

        public string option4
        {
            get { return _option4; }
            set { _option4 = value; }
        }
            
        public DateTime dateAdded
        {
            get { return _dateAdded; }
            set { _dateAdded = value; }
        }

        #endregion Public Methods
    }
}
