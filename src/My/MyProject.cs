using System.CodeDom.Compiler;
using System.ComponentModel.Design;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace TestDataSheetUploader.My
{
    [GeneratedCode("MyTemplate", "11.0.0.0")]
    [StandardModule]
    [HideModuleName]
    internal static class MyProject
    {
        private static readonly MyComputer m_Computer = new MyComputer();

        private static readonly MyApplication m_Application = new MyApplication();

        [HelpKeyword("My.Computer")]
        internal static MyComputer Computer
        {
            [DebuggerHidden]
            get
            {
                return m_Computer;
            }
        }

        [HelpKeyword("My.Application")]
        internal static MyApplication Application
        {
            [DebuggerHidden]
            get
            {
                return m_Application;
            }
        }
    }
}
