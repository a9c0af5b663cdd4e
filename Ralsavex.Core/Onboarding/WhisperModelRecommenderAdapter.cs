/*
 * Adapts the transcription recommender for pairing. It passes through its variant and fixes the
 * default recommendation as "large-v3-turbo".
 */
using Ralsavex.Core.Transcription;

namespace Ralsavex.Core.Onboarding;

public sealed class WhisperModelRecommenderAdapter(WhisperModelRecommender inner)
    : IPairingModelRecommender
{
    public string GetRecommendedVariant() => inner.GetRecommendedVariant();

    public string GetDefaultRecommendation() => "large-v3-turbo";
}
