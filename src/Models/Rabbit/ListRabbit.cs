namespace ElmeMex.Models.Rabbit;

/// <summary>Element type of Program.ListPsnRbt; nothing reads a member of it yet.</summary>
public class ListRabbit
{
}
