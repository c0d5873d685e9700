using System.Runtime.InteropServices;

namespace DalviDex
{
    static partial class ModernFolderPicker
    {
        /// <summary>
        /// The shell's FileOpenDialog coclass; Show casts a new instance to IFileDialog.
        /// </summary>
        [ComImport]
        [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        [ClassInterface(ClassInterfaceType.None)]
        class FileOpenDialogCom
        {
        }
    }
}
