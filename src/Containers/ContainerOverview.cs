/*
 * Bundles read-only lists of containers, images, volumes and networks into a single record value.
 */
using System.Collections.Generic;

namespace DrataFen.Source.Containers;

internal sealed record ContainerOverview(
    IReadOnlyList<ContainerItem> Containers,
    IReadOnlyList<ImageItem> Images,
    IReadOnlyList<VolumeItem> Volumes,
    IReadOnlyList<NetworkItem> Networks);
