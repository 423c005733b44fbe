using System.IO;

namespace DiskCloner.Recovery
{
    /// <summary>Famille d'un fichier retrouve d'apres l'extension de son nom (JPEG, PNG, PDF, Word, MP4...).</summary>
    public static class FileTypeDetector
    {
        /// <summary>Famille du fichier ; hors des familles connues, son extension en majuscules (ou « Autre »).</summary>
        public static string Detect(string name)
        {
            string ext = Path.GetExtension(name ?? "").TrimStart('.').ToLowerInvariant();
            switch (ext)
            {
                case "jpg": case "jpeg": case "jpe": case "jfif": return "JPEG";
                case "tif": case "tiff": return "TIFF";
                case "heic": case "heif": return "HEIC";
                case "gif": case "bmp": case "avif": case "cr2": case "cr3": case "nef": case "arw": case "dng": case "orf":
                case "webp": case "png": case "pdf": case "mp4": case "mov": case "3gp": case "avi": case "mkv": case "webm":
                case "ts": case "mts":
                    return ext.ToUpperInvariant();
                case "m4v": return "MP4";
                case "m2ts": return "MTS";
                case "doc": case "docx": case "docm": case "dot": case "dotx": case "odt": case "rtf": return "Word";
                case "xls": case "xlsx": case "xlsm": case "xlt": case "xltx": case "ods": case "csv": return "Excel";
                case "ppt": case "pptx": case "pptm": case "pps": case "ppsx": case "odp": return "PowerPoint";
                case "": return "Autre";
                default: return ext.ToUpperInvariant();
            }
        }
    }
}
