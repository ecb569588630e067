/*
 * Holds PDF encryption choices (print, change and copy permissions plus open and master passwords)
 * and packs them into one string and back through the String property. The getter maps each enum
 * choice to permission bit flags, writes them as hex, then appends both password lengths and both
 * passwords passed through Scramble. The setter reads the same layout at fixed offsets and maps
 * the bits back to enum values. Scramble is its own inverse, so the same method serves both
 * directions.
 */
using System;
using System.Globalization;

namespace PDFMergeCli
{
    public class Security
    {
        public enum EncryptionPrint
        {
            None,
            LowRes,
            HighRes
        };
        public enum EncryptionChanges
        {
            None,
            InsertDeleteRotatePages,
            FillingFormFieldsSigning,
            CommentingFillingFormFieldsSigning,
            AnyExpectExtrPages
        };
        public enum EncryptionCopy
        {
            None,
            Accessibility,
            Full
        };

        /// <summary>
        /// Fewer bits mean more changes are allowed: PermNone sets four bits and PermAny only
        /// 0x800. PrintFull adds no bit, so high-resolution printing is what remains when no print
        /// bit is set.
        /// </summary>
        public const uint PermNone = 0x800 | 0x200 | 0x040 | 0x010;
        public const uint PermInsertDeleteRotatePages = 0x200 | 0x040 | 0x010;
        public const uint PermFill = 0x800 | 0x040 | 0x010;
        public const uint PermFillComment = 0x800 | 0x010;
        public const uint PermAny = 0x800;

        public const uint PrintNone = 0x008;
        public const uint PrintLow = 0x1000;
        public const uint PrintFull = 0x0;

        public const uint PermNoCopy = 0x020;
        public const uint PermNoExtract = 0x400;

        EncryptionPrint ePrint = EncryptionPrint.None;
        EncryptionChanges eChanges = EncryptionChanges.None;
        EncryptionCopy eCopy = EncryptionCopy.None;
        string master = "";
        string open = "";

        public EncryptionPrint EPrint { get { return ePrint; } set { ePrint = value; } }
        public EncryptionChanges EChanges { get { return eChanges; } set { eChanges = value; } }
        public EncryptionCopy ECopy { get { return eCopy; } set { eCopy = value; } }
        public String Master { get { return master; } set { master = value; } }
        public String Open { get { return open; } set { open = value; } }

        /// <summary>
        /// Layout: characters 0-1 are Y/N for whether the open and master passwords are set, 2-9
        /// the flag word as 8 hex digits, 10-11 and 12-13 the open and master lengths in hex, then
        /// the scrambled open password and the scrambled master password.
        /// </summary>
        public String String
        {
            get
            {
                string str = "";
                str += (open.Length > 0 ? 'Y' : 'N').ToString();
                str += (master.Length > 0 ? 'Y' : 'N').ToString();
                uint val = 0;
                switch (eChanges)
                {
                    case EncryptionChanges.None: val |= PermNone; break;
                    case EncryptionChanges.InsertDeleteRotatePages: val |= PermInsertDeleteRotatePages; break;
                    case EncryptionChanges.FillingFormFieldsSigning: val |= PermFill; break;
                    case EncryptionChanges.CommentingFillingFormFieldsSigning: val |= PermFillComment; break;
                    case EncryptionChanges.AnyExpectExtrPages: val |= PermAny; break;
                }
                switch (ePrint)
                {
                    case EncryptionPrint.None: val |= PrintNone; break;
                    case EncryptionPrint.LowRes: val |= PrintLow; break;
                    case EncryptionPrint.HighRes: val |= PrintFull; break;
                }
                switch (eCopy)
                {
                    case EncryptionCopy.None: val |= PermNoCopy; val |= PermNoExtract; break;
                    case EncryptionCopy.Accessibility: val |= PermNoCopy; break;
                    case EncryptionCopy.Full: break;
                }
                // Example: no changes, no printing and no copying give 0xA50 | 0x008 | 0x020 |
                // 0x400 = 0xE78, written as 00000E78; a two-character open password and no master
                // give the prefix YN00000E780200.
                str += val.ToString("X8");
                str += open.Length.ToString("X2");
                str += master.Length.ToString("X2");
                str += Scramble(open);
                str += Scramble(master);
                return str;
            }
            set
            {
                // An empty string resets every choice to None and clears both passwords.
                if (value.Length == 0)
                {
                    ePrint = EncryptionPrint.None;
                    eChanges = EncryptionChanges.None;
                    eCopy = EncryptionCopy.None;
                    master = "";
                    open = "";
                }
                else
                {
                    uint val = 0;
                    // The Y/N characters are not read back; the lengths alone decide which
                    // passwords exist, and a failed parse leaves a value at 0.
                    UInt32.TryParse(value.Substring(2, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out val);
                    int openLength = 0;
                    int.TryParse(value.Substring(10, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out openLength);
                    int masterLength = 0;
                    int.TryParse(value.Substring(12, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out masterLength);
                    open = "";
                    if (openLength > 0)
                        open = Scramble(value.Substring(14, openLength));
                    master = "";
                    if (masterLength > 0)
                        master = Scramble(value.Substring(14 + openLength, masterLength));
                    // Sets are tested from most bits to fewest because smaller sets lie inside
                    // larger ones (0x800 is in four of them); if none matches, eChanges keeps its
                    // previous value.
                    if ((val & PermNone) == PermNone)
                        eChanges = EncryptionChanges.None; else
                        if ((val & PermInsertDeleteRotatePages) == PermInsertDeleteRotatePages)
                            eChanges = EncryptionChanges.InsertDeleteRotatePages; else
                            if ((val & PermFill) == PermFill)
                                eChanges = EncryptionChanges.FillingFormFieldsSigning; else
                                if ((val & PermFillComment) == PermFillComment)
                                    eChanges = EncryptionChanges.CommentingFillingFormFieldsSigning; else
                                    if ((val & PermAny) == PermAny)
                                        eChanges = EncryptionChanges.AnyExpectExtrPages;
                    // PrintLow is tested first, so a word with both print bits reads as LowRes.
                    if ((val & PrintLow) == PrintLow)
                        ePrint = EncryptionPrint.LowRes; else
                        if ((val & PrintNone) == PrintNone)
                            ePrint = EncryptionPrint.None;
                        else
                            ePrint = EncryptionPrint.HighRes;
                    // Both copy bits mean None, PermNoCopy alone means Accessibility, and anything
                    // else, including PermNoExtract alone, means Full.
                    if (((val & PermNoCopy) == PermNoCopy) && ((val & PermNoExtract) == PermNoExtract))
                        eCopy = EncryptionCopy.None; else
                        if (((val & PermNoCopy) == PermNoCopy) && !((val & PermNoExtract) == PermNoExtract))
                            eCopy = EncryptionCopy.Accessibility;
                        else eCopy = EncryptionCopy.Full;
                }
            }
        }
        /// <summary>
        /// XORs each character with i % 13 + 17, so keys cycle from 17 to 29; applying it twice
        /// returns the input.
        /// </summary>
        string Scramble(string s)
        {
            string r = "";
            for (int i = 0; i < s.Length; i++)
            {
                r += ((char)(s[i] ^ (i % 13 + 17))).ToString();
            }
            return r;
        }
    }
}
