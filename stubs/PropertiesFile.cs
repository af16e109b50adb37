// Stand-in for the phone's store of Application.Properties: keeps them in one file, so
// preferences outlive a restart of the app.
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

public class PropertiesFile : IDeserializer
{
    private static readonly DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
    private readonly string path;

    public PropertiesFile(string path)
    {
        this.path = path;
    }

    public Task<IDictionary<string, object>> DeserializePropertiesAsync()
    {
        if (!File.Exists(path))
        {
            return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>());
        }
        using (var stream = File.OpenRead(path))
        {
            return Task.FromResult((IDictionary<string, object>)serializer.ReadObject(stream));
        }
    }

    public Task SerializePropertiesAsync(IDictionary<string, object> properties)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        using (var stream = File.Create(path))
        {
            serializer.WriteObject(stream, new Dictionary<string, object>(properties));
        }
        return Task.CompletedTask;
    }
}
