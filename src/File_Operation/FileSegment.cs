/*
 * Groups consecutive FileLine records whose addresses follow without gaps, together with their
 * joined hex data, total byte count and the packages cut from that data. Every collection starts
 * empty so AbstractFile can append to it directly.
 */
using System.Collections.Generic;
using System.Text;

namespace priveRia.File_Operation
{
    public class FileSegment
    {
        #region Properties

        public string StartAddress { get; set; }
        public int DataLength { get; set; }
        public List<FileLine> Lines { get; set; }
        public StringBuilder Data { get; set; }
        public List<string> Packages { get; set; }

        #endregion

        #region Constructors

        public FileSegment()
        {
            StartAddress = "";
            DataLength = 0;
            Lines = new List<FileLine>();
            Data = new StringBuilder();
            Packages = new List<string>();
        }
        #endregion
    }

}
