/*
 * A stream-level content entry that owns the data ranges recorded for that stream. Write emits the
 * eye-catcher and stream length before the base VrContent fields, then the count and each range,
 * so the map keeps its three levels: block, stream, data.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Melretro.SQLsafe.IO
{
    public class VrStreamContent : VrContent
    {
        private List<VrContent> contents;

        public VrStreamContent(ulong StripeOffset, ulong StripeLength, byte BkpFileId, ulong BkpFileOffset, uint RelativeOffset) :
            base(StripeOffset, StripeLength, BkpFileId, BkpFileOffset, RelativeOffset)
        {
        }

        public void Add(VrContent content)
        {
            if (this.contents == null)
            {
                this.contents = new List<VrContent>();
            }
            this.contents.Add(content);
        }

        public List<VrContent> Contents
        {
            get
            {
                if (this.contents == null)
                {
                    this.contents = new List<VrContent>();
                }
                return this.contents;
            }
        }

        /// <summary>
        /// Unlike a block entry, StreamLength follows the eye-catcher, so a reader must use the
        /// per-level order.
        /// </summary>
        public override void Write(Stream stream)
        {
            VrContentMapper.Write(stream, this.EyeCatcher);
            VrContentMapper.Write(stream, this.StreamLength);
            base.Write(stream);
            // An empty stream writes a count of 0 instead of skipping the field.
            if (this.contents == null)
            {
                this.contents = new List<VrContent>();
            }
            VrContentMapper.Write(stream, this.contents.Count);
            for (int i = 0; i < this.contents.Count; i++)
            {
                this.contents[i].Write(stream);
            }
        }
    }

}
