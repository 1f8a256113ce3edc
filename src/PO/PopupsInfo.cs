/*
 * Popup content for the console: image, title, text and kind, copyable through ICloneable.
 */
using System;

namespace NSEC.Core.PO
{
    public class PopupsInfo : ICloneable
    {
        public PopupsImage image;
        public string title;
        public string content;
        public PopusType type;

        #region ICloneable Members

        public object Clone()
        {
            // MemberwiseClone makes a shallow copy: every field is copied, and reference-type
            // fields in the copy point to the same objects.
            return this.MemberwiseClone();
        }

        #endregion
    }
}
