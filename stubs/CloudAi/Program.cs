// Runs the Gemini and Groq stand-in as a console program:
//   mono CloudAi.exe --port 8085 --gemini-key KEY --groq-key KEY --model gemini-3.8-flash --model llama-3.2-90b-vision-preview
// Point config.json's GeminiApiBaseUrl and GroqApiBaseUrl at the address it prints.
using System;
using System.Collections.Generic;

namespace CloudAi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var gemini = new List<string>();
            var groq = new List<string>();
            var models = new List<string>();
            int port = 8085;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--gemini-key": gemini.Add(args[i + 1]); break;
                    case "--groq-key": groq.Add(args[i + 1]); break;
                    case "--model": models.Add(args[i + 1]); break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return 2;
                }
            }

            using (var standIn = new CloudAiStandIn(gemini, groq, models, port))
            {
                Console.WriteLine("Cloud AI stand-in listening on " + standIn.BaseUrl + " (press Enter to stop)");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
