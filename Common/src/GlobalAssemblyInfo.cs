[assembly: System.Reflection.AssemblyVersionAttribute("5.1.9389.18989")]
[assembly: System.Runtime.InteropServices.ComVisibleAttribute(false)]
