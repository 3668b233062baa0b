// The example host: loads the plug-in as the mod loader does, builds a level in the stand-in game
// and plays the game's part, one command a line from standard input.
using System.Globalization;
using UnityEngine;

const string Usage =
    "commands: carry SLOT AMOUNT [KIND] | place SLOT AMOUNT [KIND] | pickup [teammate] | wield SLOT | " +
    "frame [COUNT] [SECONDS] | key KEY | consume SLOT [COUNT] | apply teammate|sentry|bot | show | quit";

// Constructing the plug-in runs the BasePlugin constructor, which needs the BepInPlugin attribute
// and opens the config file; Load is then called by hand, because no loader runs here.
var plugin = new SelroTra.StackProMax.Plugin();
plugin.Load();
Console.WriteLine("config: " + plugin.Config.ConfigFilePath);
// The level is a host level unless "--client" appears anywhere among the arguments.
StandInGame game = StandInGame.Build(host: !args.Contains("--client"));
Console.WriteLine(Usage);

// The loop ends when input runs out and ReadLine gives null, or on "quit".
while (Console.ReadLine() is string line)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (words[0] == "quit")
        break;
    // A missing word throws IndexOutOfRangeException and a malformed number throws
    // FormatException. These, and ArgumentException or InvalidOperationException from the game,
    // print the message and the usage, and the loop goes on. Any other exception ends the program.
    try
    {
        switch (words[0])
        {
            case "carry":
                game.Carry(Int(words, 1), Float(words, 2), words.ElementAtOrDefault(3));
                break;
            case "place":
                game.Place(Int(words, 1), Float(words, 2), words.ElementAtOrDefault(3));
                break;
            // A "pickup" followed by any word other than "teammate" matches no case and falls to
            // default, which prints the usage.
            case "pickup" when words.Length == 1 || words[1] == "teammate":
                game.Pickup(teammate: words.Length > 1);
                break;
            case "wield":
                game.Wield(Int(words, 1));
                break;
            case "frame":
                // "frame" alone runs one frame of DefaultFrameSeconds, and "frame 3" runs three
                // frames of that length.
                game.Frame(words.Length > 1 ? Int(words, 1) : 1, words.Length > 2 ? Float(words, 2) : StandInGame.DefaultFrameSeconds);
                break;
            case "key":
                game.Key(Enum.Parse<KeyCode>(words[1], ignoreCase: true));
                break;
            case "consume":
                Console.WriteLine("pool now " + game.Consume(Int(words, 1), words.Length > 2 ? Int(words, 2) : 1).ToString(CultureInfo.InvariantCulture));
                break;
            case "apply":
                game.Apply(words[1]);
                break;
            case "show":
                Console.WriteLine(game.Show());
                break;
            default:
                Console.WriteLine(Usage);
                break;
        }
    }
    catch (Exception ex) when (ex is ArgumentException or FormatException or IndexOutOfRangeException or InvalidOperationException)
    {
        Console.WriteLine(ex.Message);
        Console.WriteLine(Usage);
    }
}

// The invariant culture makes "1.5" parse the same whatever the machine's locale.
static int Int(string[] words, int index) => int.Parse(words[index], CultureInfo.InvariantCulture);

static float Float(string[] words, int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
