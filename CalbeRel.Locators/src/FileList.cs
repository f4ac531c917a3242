/*
 * Carries an old and a new file-number range, each as a start and an end, plus which kind of list
 * produced them, to ReceivedFileListDelegate handlers.
 */
namespace CalbeRel.Locators
{
    public class FileList
    {
        public enum Source
        {
            LocatorFileList, DateSearchFileList
        }

        public int oldFileStart
        {
            get; set;
        }
        public int oldFileEnd
        {
            get; set;
        }
        public int newFileStart
        {
            get; set;
        }
        public int newFileEnd
        {
            get; set;
        }
        public Source source
        {
            get; set;
        }
    }
}
