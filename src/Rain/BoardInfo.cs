/*
 * Pairs a file-sharing ID with a stroke stream; BoardID returns that ID.
 */
using System.IO;

namespace Rain
{
    public class BoardInfo
    {
        public int FileSharingID;
        public Stream StrokeStream;

        public int BoardID
        {
            get { return FileSharingID; }
        }
    }
}
