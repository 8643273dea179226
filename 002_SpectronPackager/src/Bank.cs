/*
 * Holds a bank's file name and bank number as plain data.
 */
namespace SpectronPackager
{
    public class Bank
    {
        public string FileName { get; set; }
        public int BankNo { get; set; }
    }
}
