/*
 * Wraps the Visual Basic runtime's Computer services, including file system access, in the
 * program's own type, adding nothing beyond an empty constructor.
 */
using System.Diagnostics;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic.Devices;

namespace TestDataSheetUploader.My
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("MyTemplate", "11.0.0.0")]
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal class MyComputer : Computer
    {
        [DebuggerHidden]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public MyComputer()
        {
        }
    }
}
