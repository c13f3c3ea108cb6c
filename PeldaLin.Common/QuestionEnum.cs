using System;

namespace PeldaLin.Common
{
    /// <summary>
    /// Values are spaced by tens and grouped in hundreds per topic, leaving room for new questions;
    /// existing numbers must not change.
    /// </summary>
    public enum QuestionEnum
    {
        /// <summary>General</summary>
        Age = 000,
        Attractiveness = 010,
        Confidence = 020,
        Emotion = 030,
        Accent = 040,
        Speed = 050,
        Intelligence = 060,

        // Foreign Language Students
        NativeSpeaking = 100,
        Naturalness = 110,
        HowLongLearning = 120,

        /// <summary>Clear, articulate</summary>
        Clarity = 200,
        /// <summary>Within the context of the call, can the caller understand me</summary>
        Understandability = 210,
        Pronunciation = 220,
        Steadyness = 230,
        Volume = 240,

        /// <summary>
        /// Its value is above the Pitch group even though it is declared before it; order in the
        /// source does not affect the numbers.
        /// </summary>
        SpeechProblem = 350, // Speech therapy, problems with voice, describe problem under "Comment"

        Pitch = 300,
        Pitch_Male = 301,
        Pitch_Female = 302,

        /// <summary>
        /// Kept so stored answers with this value still deserialise; no question set shown includes
        /// it.
        /// </summary>
        [Obsolete("Replaced with male/female versions")]
        Resonance = 310,
        Resonance_Male = 311,
        Resonance_Female = 312,

        /// <summary>Trans</summary>
        Gender = 320,
        [Obsolete("Replaced with male/female versions")]
        Passability = 330,
        Passability_Male = 331,
        Passability_Female = 332,

        SingingContest = 400,
        StreetSinger = 410,
        StrangledCat = 420,
        AdminReport = 900,
        Overall = 1000,
    }
}
