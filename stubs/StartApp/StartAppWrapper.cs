// Stand-in for the StartApp ad SDK, which is not rebuilt here: it shows no ad and only records that
// a splash was asked for.
namespace StartApp {
    public static class StartAppWrapper {
        public static int splashRequests;

        public static void showSplash() { splashRequests++; }
    }
}
