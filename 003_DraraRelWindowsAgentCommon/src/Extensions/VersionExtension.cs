using System;

namespace DraraRel.WindowsAgent.Common.Extensions
{
    public static class VersionExtension
    {
        /// <summary>
        /// A missing revision (-1) counts as 0, as in Greater and Less.
        /// </summary>
        public static bool Equal(this Version @this, Version version)
        {
            return @this.Major == version.Major
                   && @this.Minor == version.Minor
                   && @this.Build == version.Build
                   && (@this.Revision != -1 ? @this.Revision : 0) == (version.Revision != -1 ? version.Revision : 0);
        }

        public static bool Greater(this Version @this, Version version)
        {
            // Normalized up front because only the last tie-break uses it.
            var revisionThis = @this.Revision != -1 ? @this.Revision : 0;
            var revisionVersion = version.Revision != -1 ? version.Revision : 0;

            if (@this.Major > version.Major)
            {
                return true;
            }
            if (@this.Major == version.Major)
            {
                if (@this.Minor > version.Minor)
                {
                    return true;
                }
                if (@this.Minor == version.Minor)
                {
                    if (@this.Build > version.Build)
                    {
                        return true;
                    }
                    if (@this.Build == version.Build)
                    {
                        if (revisionThis > revisionVersion)
                        {
                            return true;
                        }
                    }
                }
            }

            // Reached for equal versions or when this one is smaller, for example 1.2.3 against
            // 1.2.3.0.
            return false;
        }

        public static bool Less(this Version @this, Version version)
        {
            var revisionThis = @this.Revision != -1 ? @this.Revision : 0;
            var revisionVersion = version.Revision != -1 ? version.Revision : 0;

            if (@this.Major < version.Major)
            {
                return true;
            }
            if (@this.Major == version.Major)
            {
                if (@this.Minor < version.Minor)
                {
                    return true;
                }
                if (@this.Minor == version.Minor)
                {
                    if (@this.Build < version.Build)
                    {
                        return true;
                    }
                    if (@this.Build == version.Build)
                    {
                        if (revisionThis < revisionVersion)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public static bool EqualOrGreater(this Version @this, Version version)
        {
            // Neither argument may be null, since the field reads in Equal throw first.
            return @this.Equal(version) || @this.Greater(version);
        }

        public static bool EqualOrLess(this Version @this, Version version)
        {
            return @this.Equal(version) || @this.Less(version);
        }
    }
}
