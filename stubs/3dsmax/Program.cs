// Stand-in for Autodesk 3ds Max: does nothing; only its file version and product name matter to the setup.
static class Program { static void Main() { } }
