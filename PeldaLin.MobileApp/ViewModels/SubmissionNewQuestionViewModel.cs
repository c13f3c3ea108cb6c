/*
 * Represents one selectable question in the new-submission flow, taking its text, help text and
 * answers from QuestionManager by the QuestionEnum it holds. Changing Selected makes the parent
 * SubmissionNewViewModel re-raise Questions_NextCommand.
 */
using PeldaLin.Common;
using PeldaLin.Common.Data;
using PeldaLin.MobileApp.Services;
using System.Linq;

namespace PeldaLin.MobileApp.ViewModels
{
	public class SubmissionNewQuestionViewModel : ViewModelBase
	{
		private SubmissionNewViewModel _parent;
		SubmissionData _submissionData;
		QuestionEnum _question;
		private bool _selected;
		/// <summary>
		/// Passes nulls to the base, so this item has no data or analytics service of its own.
		/// </summary>
		public SubmissionNewQuestionViewModel(SubmissionNewViewModel parent, QuestionEnum question, bool selected) : base(null, null, null)
		{
			_question = question;
			_selected = selected;
			_parent = parent;
		}

		public QuestionEnum Question
		{
			get { return _question; }
		}
		public bool Selected
		{
			get { return _selected; }
			set
			{
				_selected = value;
				// Raising the change on the parent makes its bindings read Questions_NextCommand
				// again after a selection changes.
				_parent.RaisePropertyChanged(nameof(_parent.Questions_NextCommand));
			}
		}
		public System.Collections.Generic.List<string> Answers
		{
			// The list is rebuilt on every read, and a space is appended to each answer.
			get { return QuestionManager.GetAnswers(_question).Select(m => m + " ").ToList(); }
		}
		public string Text
		{
			get { return QuestionManager.GetText(_question); }
		}
		public string HelpText
		{
			get { return QuestionManager.GetHelpText(_question); }
		}
	}
}
