/*
 * Binds a GML text editor in a window to the Code of one DnD action. Set loads the action's code
 * into the document, and each document change writes the full text back to that action.
 */
using EvdaRenStudio.DnD;
using EvdaRenStudio.DnD.Actions;
using EvdaRenStudio.GUI;
using EvdaRenStudio.GUI.Gadgets;
using EvdaRenStudio.GUI.Gadgets.TextEditor;
using EvdaRenStudio.TextEditor;

namespace DnDMaker
{
    public class GroupCodeView
    {
        private readonly TextEditorPanel m_codeBox;
        private readonly Document m_document;
        private DnD.DnDAction m_currentAction;

        public GroupCodeView(Window _window)
        {
            m_codeBox = _window.FindGadget<TextEditorPanel>("textbox_code");
            m_codeBox.DocumentView = TextEditorManager.TheCodeEditor.CreateDocumentAndView(string.Empty, TextEditorManager.DefaultEditorSettings, m_codeBox);
            m_codeBox.DocumentView.SetCodeLanguage("gml");
            m_document = m_codeBox.DocumentView.GetDocument();
            // Subscribed once for the life of the view; changes made before any Set are dropped by
            // the null check in CodeChanged.
            m_document.OnDocumentChanged.DoEveryTime(CodeChanged);
        }

        public void Set(DnD.DnDAction _action)
        {
            m_currentAction = _action;
            m_document.SetText(m_currentAction.Code);
        }

        private void CodeChanged(DocumentView _doc)
        {
            if (m_currentAction == null) return;
            // The whole text is copied on every change, not just the edited part.
            m_currentAction.Code = m_document.GetText();
        }
    }
}
