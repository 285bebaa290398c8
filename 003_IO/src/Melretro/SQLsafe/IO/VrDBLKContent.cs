/*
 * A block-level content entry that owns the stream entries found inside it. Write emits the
 * eye-catcher, the base VrContent fields, then the stream count and each stream's own output, so
 * the block-to-stream nesting is kept in the written map.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace Melretro.SQLsafe.IO
{
    public class VrDBLKContent : VrContent
    {
        private List<VrStreamContent> contents;

        public VrDBLKContent(ulong StripeOffset, ulong StripeLength, byte BkpFileId, ulong BkpFileOffset, uint RelativeOffset) :
            base(StripeOffset, StripeLength, BkpFileId, BkpFileOffset, RelativeOffset)
        {
        }

        public void Add(VrStreamContent content)
        {
            if (this.contents == null)
            {
                this.contents = new List<VrStreamContent>();
            }
            this.contents.Add(content);
        }

        public List<VrStreamContent> Contents
        {
            get
            {
                if (this.contents == null)
                {
                    this.contents = new List<VrStreamContent>();
                }
                return this.contents;
            }
        }

        /// <summary>
        /// Null when no stream has been added, so callers must check before adding data to it.
        /// </summary>
        public VrStreamContent Last
        {
            get
            {
                return ((this.contents == null) || (this.contents.Count == 0)) ? null : this.contents[this.contents.Count - 1];
            }
        }

        public override void Write(Stream stream)
        {
            VrContentMapper.Write(stream, this.EyeCatcher);
            base.Write(stream);
            // A block with no streams still writes a count of 0, keeping the layout fixed for a
            // reader.
            if (this.contents == null)
            {
                this.contents = new List<VrStreamContent>();
            }
            VrContentMapper.Write(stream, this.contents.Count);
            for (int i = 0; i < this.contents.Count; i++)
            {
                this.contents[i].Write(stream);
            }
        }
    }
}
