namespace Example
{
    public static class GameScene
    {
        public static void Load() { }
    }
}
