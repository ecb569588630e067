using System;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace FileConverter.Core
{
    public class PdfMerge
    {
        /// <summary>
        /// Extensions of the files the merge takes in: PDF and the images the platform decodes
        /// </summary>
        public static string[] GetSupportedExtensions()
        {
            List<String> exts = new List<String>();
            exts.Add(".PDF");
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageDecoders())
                foreach (String mask in codec.FilenameExtension.Split(';'))
                    if (mask.StartsWith("*.") && !exts.Contains(mask.Substring(1).ToUpper()))
                        exts.Add(mask.Substring(1).ToUpper());
            return exts.ToArray();
        }
    }
}
