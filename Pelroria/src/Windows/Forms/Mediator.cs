/*
 * A global registry that maps string IDs to open forms so forms can find each other. Adding does
 * not check for an existing ID, and lookup and removal both act on the first entry with that ID.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Pelroria.Windows.Forms
{
    [ComVisibleAttribute(false)]
    public static class Mediator
    {
        static QuavevioFormList m_activeForms = new QuavevioFormList();

        public static void Add(string ID, Form quavevioForm)
        {
            m_activeForms.Add(new QuavevioForm(ID, quavevioForm));
        }

        public static Form GetForm(string ID)
        {
            return m_activeForms.GetFormFromID(ID);
        }

        public static void Remove(string ID)
        {
            QuavevioForm form = m_activeForms.GetQuavevioFormFromID(ID);

            if (null != form)
                m_activeForms.Remove(form);
        }
    }
}
