/*
 * Data carriers for the IL2CPP step. Il2CppSetup holds the game assembly output path, plus defines
 * and a profiler file that feed the IDE command line. Il2CppOutput wraps the generated C++ source
 * paths and the metadata file paths returned by conversion.
 */
using System.Collections.Generic;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public class Il2CppSetup
    {
        public NPath GameAssemblyOutput;
        public Il2CppDataSet Il2CppData = new Il2CppDataSet();

        public class Il2CppDataSet
        {
            public Request CompilationRequest = new Request();
            public Settings SettingsForConversionAndCompilation = new Settings();
        }

        public class Request
        {
            public string[] AdditionalDefines = new string[0];
        }

        public class Settings
        {
            public string ProfilerOutputFile;
        }
    }

    public class Il2CppOutput
    {
        public Code GeneratedCode;
        public Metadata MetadataFiles;

        public class Code
        {
            public SourceSet Sources;
        }

        public class SourceSet
        {
            readonly NPath[] m_Files;

            public SourceSet(NPath[] files)
            {
                m_Files = files;
            }

            /// <summary>
            /// Returns the array given to the constructor as it is, with no filtering.
            /// </summary>
            public IEnumerable<NPath> ForAny() => m_Files;
        }

        public class Metadata
        {
            public NPath[] Files;
        }
    }
}
