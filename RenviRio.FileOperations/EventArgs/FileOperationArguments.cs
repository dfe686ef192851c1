/*
 * Describes the operation reported with a progress event. Each subclass fixes Operation in its
 * constructor and exposes typed properties stored by name in one dictionary. SetArgument adds or
 * overwrites an entry, and GetArgument returns null for a name never set.
 */
using System;
using System.Collections.Generic;

namespace RenviRio.FileOperations.EventArgs
{
    public class FileOperationArguments
    {
        public FileOperation Operation { get; set; }
        /// <summary>
        /// The private setter means each instance keeps the one dictionary created in the
        /// constructor.
        /// </summary>
        protected Dictionary<string, object> Arguments { get; private set; }

        protected FileOperationArguments()
        {
            Arguments = new Dictionary<string, object>();
        }

        protected void SetArgument(string argumentName, object value)
        {
            // A repeated name overwrites the old value instead of making Add throw, so a property
            // can be set any number of times.
            if (!Arguments.ContainsKey(argumentName))
                Arguments.Add(argumentName, value);
            else
                Arguments[argumentName] = value;
        }

        protected object GetArgument(string argumentName)
        {
            object argument = null;

            // A missing name gives null rather than a KeyNotFoundException.
            if (!Arguments.TryGetValue(argumentName, out argument))
                return null;

            return argument;
        }
    }

    [CLSCompliant(false)]
    public class FileReadArguments : FileOperationArguments
    {
        public FileReadArguments() : base()
        {
            // A read is reported under OpenFileRead; FileOperation has no separate code for the
            // data transfer.
            Operation = FileOperation.OpenFileRead;
        }

        public string FilePathOnDevice
        {
            // Casting a missing (null) entry to string yields null, so an unset path reads as
            // null.
            get { return (string)GetArgument("FilePathOnDevice"); }
            set { SetArgument("FilePathOnDevice", value); }
        }

        public UInt32 FileSize
        {
            // FileSize must be set before it is read: an unset name returns null, and unboxing
            // null to UInt32 throws NullReferenceException.
            get { return (UInt32)GetArgument("FileSize"); }
            set { SetArgument("FileSize", value); }
        }
    }

    [CLSCompliant(false)]
    public class FileWriteArguments : FileOperationArguments
    {
        public FileWriteArguments() : base()
        {
            Operation = FileOperation.OpenFileWrite;
        }

        public string FilePathOnDevice
        {
            get { return (string)GetArgument("FilePathOnDevice"); }
            set { SetArgument("FilePathOnDevice", value); }
        }
    }

    /// <summary>
    /// A close carries no data beyond its operation code.
    /// </summary>
    public class FileCloseArguments : FileOperationArguments
    {
        public FileCloseArguments() : base()
        {
            Operation = FileOperation.CloseFile;
        }
    }

    public class FileRemoveArguments : FileOperationArguments
    {
        public FileRemoveArguments() : base()
        {
            Operation = FileOperation.RemoveFile;
        }

        public string FilePathOnDevice
        {
            get { return (string)GetArgument("FilePathOnDevice"); }
            set { SetArgument("FilePathOnDevice", value); }
        }
    }

    public class DirectoryListingArguments : FileOperationArguments
    {
        public DirectoryListingArguments() : base()
        {
            Operation = FileOperation.DirectoryListing;
        }
    }

    public class FormatNandArguments : FileOperationArguments
    {
        public FormatNandArguments() : base()
        {
            Operation = FileOperation.FormatNand;
        }
    }
}
