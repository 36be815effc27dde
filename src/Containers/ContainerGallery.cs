namespace DrataFen.Source.Containers;

/// A gallery of well-known container images, for which we provide pre-configured run instructions.
internal static class ContainerGallery
{
  /// A Docker container with a tint chosen as the overlay RGB, and preconfigured run instructions
  public sealed record KnownImage {
    /// <summary>
    /// A null default tag means the tag is looked up from the registry; a null container name
    /// leaves the name to the caller.
    /// </summary>
    public KnownImage(
      string reference,
      Tint tint,
      IReadOnlyList<int> ports,
      IReadOnlyList<Setting> settings,
      string? defaultTag = null,
      string? containerName = null
    ) {
      Reference = reference;
      Tint = tint;
      Ports = ports;
      Settings = settings;
      DefaultTag = defaultTag;
      ContainerName = containerName;
    }

    public string Reference { get; init; }
    public Tint Tint { get; init; }
    public string? DefaultTag { get; init; }
    public IReadOnlyList<int> Ports { get; init; }
    public IReadOnlyList<Setting> Settings { get; init; }
    public string? ContainerName { get; init; }

    /// Whether this Docker image needs configuration from the user
    public bool AsksFirst => Settings.Any(setting => setting.Required);

    /// Environment variables for starting an image in the gallery configuration, using presets
    public List<ContainerCreation.Variable> Environment() => Settings
      .Select(setting => new ContainerCreation.Variable(setting.Name, setting.InitialValue()))
      .ToList();

    /// <summary>
    /// Records compare list properties by reference, so equality is redefined to compare the port
    /// and setting lists by their contents; two images built from equal literals are then equal.
    /// </summary>
    public bool Equals(KnownImage? other) =>
      other is not null
      && Reference == other.Reference
      && Tint == other.Tint
      && DefaultTag == other.DefaultTag
      && Ports.SequenceEqual(other.Ports)
      && Settings.SequenceEqual(other.Settings)
      && ContainerName == other.ContainerName;

    /// <summary>
    /// The lists are left out of the hash, which keeps it consistent with Equals: images equal by
    /// content always share a hash, though images differing only in ports or settings collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Reference, Tint, DefaultTag, ContainerName);
  };

  /// A variable in container setup, where the user either sets the value or uses a generated one
  public sealed record Setting {
    public Setting(
      string name,
      Setting.KindInfo kind,
      bool @required,
      IReadOnlyList<string>? alternatives = null,
      bool isConsent = false
    ) {
      Name = name;
      Kind = kind;
      Required = @required;
      // A null list of alternatives becomes empty, so callers can enumerate it and compare it
      // without a null check.
      Alternatives = alternatives ?? Array.Empty<string>();
      IsConsent = isConsent;
    }

    public string Name { get; init; }
    public Setting.KindInfo Kind { get; init; }
    public bool Required { get; init; }
    public IReadOnlyList<string> Alternatives { get; init; }
    public bool IsConsent { get; init; }

    /// How the server reads one environment variable to configure itself
    public abstract record KindInfo {
      /// The server requires some secret value, which we generate unless the user sets one
      public sealed record Password() : KindInfo;

      /// This variable is fixed as this value, and not for the user to configure
      public sealed record Value(string Text) : KindInfo;
    }

    /// Start a new environment variable, generating a random value if needed
    public string InitialValue() => Kind is KindInfo.Value value ? value.Text : ContainerCreation.Password();

    /// <summary>
    /// Alternatives is compared by content rather than by reference, so settings built from
    /// separate but equal arrays are equal.
    /// </summary>
    public bool Equals(Setting? other) =>
      other is not null
      && Name == other.Name
      && Kind == other.Kind
      && Required == other.Required
      && Alternatives.SequenceEqual(other.Alternatives)
      && IsConsent == other.IsConsent;

    /// <summary>
    /// Alternatives is left out of the hash for the same reason as in KnownImage: equal settings
    /// still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Name, Kind, Required, IsConsent);
  };

  /// Light and dark theme RGB colors to illustrate a Docker container
  public readonly record struct Tint(uint Light, uint Dark) {
    /// Get the RGB color given the dark theme being active
    public System.Windows.Media.Color Color(bool dark) {
      // Only the low 24 bits are read as red, green and blue, and the colour is always opaque; for
      // example 38457 is 0x009639, giving red 0x00, green 0x96 and blue 0x39.
      var rgb = dark ? Dark : Light;
      return System.Windows.Media.Color.FromRgb(
        (byte)((rgb >> 16) & 0xFF),
        (byte)((rgb >> 8) & 0xFF),
        (byte)((rgb & 0xFF))
      );
    }
  };

  /// Well-known container urls to provide preconfigured environments
  public static readonly IReadOnlyList<KnownImage> KnownImages = [
    new("nginx", new Tint(38457, 752179), [80], []),
    new("postgres", new Tint(3368849, 2840701), [5432], [
      new Setting("POSTGRES_PASSWORD", new Setting.KindInfo.Password(), true, ["POSTGRES_HOST_AUTH_METHOD"])
    ]),
    new("redis", new Tint(14432301, 11873829), [6379], []),
    new("mysql", new Tint(4487585, 3827849), [3306], [
      new Setting("MYSQL_ROOT_PASSWORD", new Setting.KindInfo.Password(), true, [
        "MYSQL_ALLOW_EMPTY_PASSWORD",
        "MYSQL_RANDOM_ROOT_PASSWORD"
      ])
    ]),
    new("mariadb", new Tint(10512715, 8607036), [3306], [
      new Setting("MARIADB_ROOT_PASSWORD", new Setting.KindInfo.Password(), true, [
        "MARIADB_ROOT_PASSWORD_HASH",
        "MARIADB_ROOT_PASSWORD_HASH_FILE",
        "MARIADB_ALLOW_EMPTY_ROOT_PASSWORD",
        "MARIADB_RANDOM_ROOT_PASSWORD",
        "MYSQL_ROOT_PASSWORD",
        "MYSQL_ROOT_PASSWORD_FILE",
        "MYSQL_ALLOW_EMPTY_PASSWORD",
        "MYSQL_RANDOM_ROOT_PASSWORD"
      ])
    ]),
    new("mongo", new Tint(26698, 22077), [27017], []),
    new("rabbitmq", new Tint(16737792, 14243584), [5672, 15672], [], "management"),
    new("memcached", new Tint(5091701, 4035680), [11211], []),
    new("httpd", new Tint(11017557, 9181254), [80], []),
    new("adminer", new Tint(3960500, 3300761), [8080], []),
    new("registry", new Tint(2981330, 2386096), [5000], []),
    new("ubuntu", new Tint(15291424, 12863002), [], []),
    new("mcr.microsoft.com/mssql/server", new Tint(13379879, 11018784), [1433], [
      new Setting("ACCEPT_EULA", new Setting.KindInfo.Value("Y"), true, isConsent: true),
      new Setting("MSSQL_SA_PASSWORD", new Setting.KindInfo.Password(), true, [
        "SA_PASSWORD", "MSSQL_SA_PASSWORD_FILE"
      ])
    ], containerName: "mssql")];

  /// Get gallery configuration for a remote image reference, from Docker Hub's official images or another
  /// registry
  public static KnownImage? Known(string reference) {
    // Docker Hub references are matched only in the "library" namespace, by image name alone, so a
    // user's image of the same name elsewhere on the Hub gets no gallery entry.
    if (DockerHub.Repository(reference) is (var repository, var image)) {
      return repository != "library"
        ? null
        : KnownImages.FirstOrDefault(known => known.Reference == image);
    }
    // Any other reference only matches when the strict parse yields an explicit registry, and it
    // is then compared by its full reference, as with the mssql entry.
    var link = ImageLink.FromReference(reference);
    return link?.Registry is null
      ? null
      : KnownImages.FirstOrDefault(known => known.Reference == link.Reference);
  }

  /// Get gallery configuration for an image reference by object
  public static KnownImage? Known(DockerHubImage image) =>
    image.Registry is not null
      ? KnownImages.FirstOrDefault(known => known.Reference == image.Reference)
      : image.Namespace != "library"
        ? null
        : KnownImages.FirstOrDefault(known => known.Reference == image.Name);

  /// Extra container info: its default tag on the registry
  public static async Task<string> DefaultTag(string reference, CancellationToken cancel = default) =>
    Known(reference) is { DefaultTag: var known and not null } ? known :
    ImageLink.FromReference(reference) is { Registry: { } } link
      ? await ContainerRegistry.DefaultTag(link.Registry, link.Repository, cancel)
      : DockerHub.Repository(reference) is (var repository, var image)
        ? await DockerHub.DefaultTag(repository, image, cancel) ?? "latest"
        : "latest";
}
