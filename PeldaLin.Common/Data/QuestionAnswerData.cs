/*
 * Pairs one question with a reviewer's numeric answer, which may be null.
 */
using PeldaLin.Common.Resources;

namespace PeldaLin.Common.Data
{
    public class QuestionAnswerData
    {
        public QuestionEnum Question { get; set; }
        public int? Answer { get; set; }
    }
}
