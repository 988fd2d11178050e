using System;

using Data.Helpers;

namespace Data.Extentions
{
    public static class VersionExtentions
    {
        /// <summary>
        /// Трансформировать версию в строку таким образом, чтобы при 0 в последних двух числах они [0.0] не попадали в формат строки
        /// </summary>
        /// <returns></returns>
        public static string TransformVersion(this Version version)
            => VersionHelper.TransformVersion(version);
    }

}
