using System;

namespace LanriNor.Launcher.Models
{
    /// <summary>
    /// Аргументы события ошибки доступа к файлу.
    /// </summary>
    public class FileAccessErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Тип перехваченной ошибки (восстановление, удаление, запись файла или изменение модов).
        /// </summary>
        public FileAccessErrorType ErrorType { get; }

        /// <summary>
        /// Имя ресурса, с которым произошла ошибка.
        /// </summary>
        public string ResourceName { get; }

        /// <summary>
        /// The error type is stored exactly as given; nothing here checks it against the enum's
        /// defined values.
        /// </summary>
        public FileAccessErrorEventArgs(FileAccessErrorType errorType, string resourceName)
        {
            ErrorType = errorType;
            // A null resource name is stored as an empty string, so handlers can use ResourceName
            // without a null check.
            ResourceName = resourceName ?? string.Empty;
        }
    }
}
