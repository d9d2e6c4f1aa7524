// Stand-in for the maker's path-helper library (namespace NovelPathHelper): where the algorithm
// templates lie.
using System;
using System.IO;

namespace NovelPathHelper
{
    public static class AlgorithmHelper
    {
        /// <summary>
        /// The folder Templates beside the running program.
        /// </summary>
        public static string AlgorithmReconTemplatesPath => Path.Combine(AppContext.BaseDirectory, "Templates");
    }
}
