/*
 * Holds one archive log record: a timestamp, an integer state, an id, a file name, a size and an
 * FTP user, each behind a get/set property with no validation.
 */
using System;

    public class WinrarLog
    {

        private DateTime dt;

        public DateTime Dt
        {
            get { return dt; }
            set { dt = value; }
        }
        private int state;

        public int State
        {
            get { return state; }
            set { state = value; }
        }
        private int id;

        public int Id
        {
            get { return id; }
            set { id = value; }
        }
        private string filename;

        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }
        /// <summary>
        /// Stored as int, so whatever unit it holds is capped at int.MaxValue.
        /// </summary>
        private int size;

        public int Size
        {
            get { return size; }
            set { size = value; }
        }
        private string ftpuser;

        public string Ftpuser
        {
            get { return ftpuser; }
            set { ftpuser = value; }
        }

    }
