// Stand-in for Visual Studio's C++ code model (Microsoft.VisualStudio.VCCodeModel), which no
// package registry serves: only the member that the add-in calls.
using EnvDTE;

namespace Microsoft.VisualStudio.VCCodeModel
{
    /// <summary>
    /// The code model of a C++ project.
    /// </summary>
    public interface VCCodeModel
    {
        CodeElements Classes { get; }
    }
}
