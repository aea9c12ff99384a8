public static class ScorecardFinal
{
}
