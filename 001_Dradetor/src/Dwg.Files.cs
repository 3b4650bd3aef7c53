using System.Windows.Media;

namespace Dradetor
{
    public static partial class Dwg
    {
        /// <summary>
        /// <see cref="GetPartGeometry(Stream)"/> of a part's drawing file: null when it is missing or
        /// unreadable, unless throwerr asks for an exception then.
        /// </summary>
        public static IList<Geometry> GetPartGeometry(string file, bool throwerr = false)
        {
            IList<Geometry> geo = null;
            if (file.IsFile())
                using (var stm = File.OpenRead(file))
                    geo = GetPartGeometry(stm);
            if (geo == null && throwerr)
                throw new InvalidDataException($"Cannot read the drawing '{file}'.");
            return geo;
        }
    }
}
