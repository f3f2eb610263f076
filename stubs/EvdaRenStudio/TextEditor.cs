// Stand-in for the editor host (EvdaRenStudio): the code editor, as a plain text document.
using System;
using EvdaRenStudio.Core.Utils;
using EvdaRenStudio.GUI;
using EvdaRenStudio.TextEditor;

namespace EvdaRenStudio.TextEditor
{
	public class Document
	{
		private string m_text = "";

		internal DocumentView View;

		public WeakEventStruct<Action<DocumentView>> OnDocumentChanged = new WeakEventStruct<Action<DocumentView>>();

		public void SetText(string _text)
		{
			m_text = _text ?? "";
			OnDocumentChanged.Throw(View);
		}

		public string GetText() => m_text;
	}

	public class DocumentView
	{
		private readonly Document m_document;

		public string CodeLanguage { get; private set; }

		public DocumentView(Document _document)
		{
			m_document = _document;
			m_document.View = this;
		}

		public void SetCodeLanguage(string _language) => CodeLanguage = _language;

		public Document GetDocument() => m_document;
	}

	public class EditorSettings
	{
	}

	public class TextEditorManager
	{
		public static TextEditorManager TheCodeEditor { get; } = new TextEditorManager();
		public static EditorSettings DefaultEditorSettings { get; } = new EditorSettings();

		public DocumentView CreateDocumentAndView(string _text, EditorSettings _settings, GUIBase _owner)
		{
			var view = new DocumentView(new Document());
			view.GetDocument().SetText(_text);
			return view;
		}
	}
}

namespace EvdaRenStudio.GUI.Gadgets.TextEditor
{
	public class TextEditorPanel : GUIBase
	{
		public DocumentView DocumentView { get; set; }

		public override void UserInput(string _text) => DocumentView.GetDocument().SetText(_text.Replace("\\n", "\n"));

		public override string Describe() => DocumentView == null ? null : "<<" + DocumentView.GetDocument().GetText() + ">>";
	}
}
