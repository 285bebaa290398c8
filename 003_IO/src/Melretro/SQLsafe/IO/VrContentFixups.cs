/*
 * Gathers the content and extent fixups from one mapping pass, tied to a VrContentMapper. Both
 * lists stay null until first needed: the ContentFixups and ExtentFixups getters create them, the
 * Has properties test without allocating, and Append merges another instance's non-empty lists
 * into this one.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Melretro.SQLsafe.IO
{
    public class VrContentFixups
    {
        private VrContentMapper contentMapper;
        /// <summary>
        /// Null until a getter or Append needs it.
        /// </summary>
        private List<VrContent> contentFixups;
        private List<XB_EMap> extentFixups;
        public VrContentFixups(VrContentMapper contentMapper)
        {
            this.contentMapper = contentMapper;
        }

        /// <summary>
        /// Copies the entry references of each non-empty list from value, creating this instance's
        /// list only when there is something to add; a null value does nothing.
        /// </summary>
        public void Append(VrContentFixups value)
        {
            if (value != null)
            {
                List<VrContent> contentFixups = value.contentFixups;
                if ((contentFixups != null) && (contentFixups.Count > 0))
                {
                    if (value.contentFixups == null)
                    {
                        value.contentFixups = new List<VrContent>();
                    }
                    List<VrContent> collection = value.contentFixups;
                    if (this.contentFixups == null)
                    {
                        this.contentFixups = new List<VrContent>();
                    }
                    this.contentFixups.AddRange(collection);
                }
                List<XB_EMap> extentFixups = value.extentFixups;
                if ((extentFixups != null) && (extentFixups.Count > 0))
                {
                    if (value.extentFixups == null)
                    {
                        value.extentFixups = new List<XB_EMap>();
                    }
                    List<XB_EMap> list3 = value.extentFixups;
                    if (this.extentFixups == null)
                    {
                        this.extentFixups = new List<XB_EMap>();
                    }
                    this.extentFixups.AddRange(list3);
                }
            }
        }

        /// <summary>
        /// Creates the list on first use so callers can add to it directly.
        /// </summary>
        public List<VrContent> ContentFixups
        {
            get 
            {
                if (this.contentFixups == null)
                {
                    this.contentFixups = new List<VrContent>();
                }
                return this.contentFixups;
            }
        }

        /// <summary>
        /// Reports false for a list that was never created, without allocating it.
        /// </summary>
        public bool HasContentFixups
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get 
            {
                List<VrContent> contentFixups = this.contentFixups;
                return ((contentFixups != null) && (contentFixups.Count > 0));
            }
        }

        public List<XB_EMap> ExtentFixups
        {
            get 
            {
                if (this.extentFixups == null)
                {
                    this.extentFixups = new List<XB_EMap>();
                }
                return this.extentFixups;
            }
        }

        public bool HasExtentFixups
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get 
            {
                List<XB_EMap> extentFixups = this.extentFixups;
                return ((extentFixups != null) && (extentFixups.Count > 0));
            }
        }

        /// <summary>
        /// The mapper given at construction; never replaced.
        /// </summary>
        public VrContentMapper ContentMapper
        {
            get {return this.contentMapper;}
        }
    }
}
