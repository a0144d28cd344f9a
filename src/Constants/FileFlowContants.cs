/*
 * Shared string constants for the file import and export flows: folder and template names, file
 * extensions, a name prefix, and the export folder path.
 */
using System;

namespace GALREVAN.Mussurana.Business.Constants
{
    public static class FileFlowContants
    {
        public const string Export = "ExportFile";
        public const string Import = "Import";
        public const string ValidatedFile = "ValidatedFile";

        public const string ExtensionFile = ".xlsx";
        public const string Pdf = ".pdf";
        public const string Docx = ".docx";

        public const string Virtual = "Virtual_";

        public const string TemplateFileFarms = "TemplateFileFarms";
        public const string TemplatePath = "TemplateFile";
        /// <summary>
        /// This is a static field rather than a const because its value is only known at run time.
        /// It joins the application base directory with the Export folder name.
        /// </summary>
        public static string FolderPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Export);
    }
}
