/*
 * QuavevioForm pairs an ID with a Form. QuavevioFormList stores these pairs in an untyped
 * CollectionBase and offers typed add, indexing and lookup by ID. Lookups scan in insertion order
 * and return the first entry whose ID matches exactly, or null if none does.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Pelroria.Windows.Forms
{
    [ComVisibleAttribute(false)]
    public class QuavevioForm
    {
        internal string m_ID;
        internal Form m_QuavevioForm;

        public QuavevioForm(string ID, Form QuavevioForm)
        {
            m_ID = ID;
            m_QuavevioForm = QuavevioForm;
        }

        public override bool Equals(object otherObj)
        {
            // Equality depends only on the ID, so two entries holding different forms but the same
            // ID are equal; Remove relies on this.
            return (((QuavevioForm)otherObj).m_ID == this.m_ID);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return m_ID;
        }

        public Form _Form
        {
            get { return m_QuavevioForm; }
        }

        public string ID
        {
            get { return m_ID; }
        }
    }

    [ComVisibleAttribute(false)]
    public class QuavevioFormList : System.Collections.CollectionBase
    {
        #region Public methods

        public int Add(QuavevioForm type)
        {
            // Returns the new entry's index; duplicate IDs are accepted.
            return InnerList.Add(type);
        }

        public Form GetFormFromID(string ID)
        {
            for (int counter = 0; counter < Count; counter++)
            {
                // Case-sensitive ordinal match; when IDs repeat, the earliest entry wins.
                if (this[counter].ID.Equals(ID))
                    return this[counter]._Form;
            }

            return null;
        }

        public QuavevioForm GetQuavevioFormFromID(string ID)
        {
            for (int counter = 0; counter < Count; counter++)
            {
                if (this[counter].ID.Equals(ID))
                    return this[counter];
            }

            return null;
        }

        public void Remove(QuavevioForm type)
        {
            // ArrayList.Remove relies on QuavevioForm.Equals, so it removes the first entry with
            // the same ID, whichever form that entry holds.
            InnerList.Remove(type);
        }

        #endregion

        #region Public properties

        public QuavevioForm this[int index]
        {
            // Casts the stored object back to QuavevioForm.
            get { return (QuavevioForm)InnerList[index]; }
        }
        #endregion

    }
}
