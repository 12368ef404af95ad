// The start: placeholder until the engine stand-in lands.
public static class Program { public static int Main(string[] args) => 0; }
