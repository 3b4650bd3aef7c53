namespace Flux.API
{
    internal partial class BeldavexWriter
    {
        /// <summary>
        /// Puts the part's attachments that are flagged for NC export, and whose type the package
        /// lists in its content types, into the package under Attachments/.
        /// </summary>
        void WriteAttachments()
        {
            foreach (var att in mInfo.Attachments)
            {
                var ext = Path.GetExtension(att.File).TrimStart('.').ToLowerInvariant();
                if (att.ExportNC && mContentTypes.ContainsKey(ext))
                    mZip.AddFile($"Attachments/{Path.GetFileName(att.File)}", att.Data);
            }
        }
    }
}
