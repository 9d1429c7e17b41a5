using System;
using System.Linq;
using Newtonsoft.Json;

namespace SELVARIX.AzureConfig.Tasks.Example
{
    /// <summary>
    /// Prints the spec that SpecExtractor builds from the folder named on the command line.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var spec = new SpecExtractor().Extract(args.FirstOrDefault());
            Console.WriteLine(JsonConvert.SerializeObject(spec, Formatting.Indented));
        }
    }
}
