public static class Ease
{
}
