/*
 * Exposes what is read from a firmware file's header: the file and its length, version, model and
 * variant texts, build number, author, build date, header size and target system, each as a string
 * or number.
 */
using System.IO;

namespace Lanrovel.Engineering.Firmware.Contracts.Model
{
    /// <summary>The header data of a firmware (.lfw) file, binary or XML container.</summary>
    public interface ILfwFileElements
    {
        FileInfo LfwFileInfo { get; }

        long LengthExBinFile { get; }

        string Ekz { get; }

        string FwVersion { get; }

        string Model { get; }

        string Variant { get; }

        int MainVersionFromLfwHeader { get; }

        int BuildNumber { get; }

        string AuthorName { get; }

        string AuthorSurName { get; }

        string BuildDate { get; }

        uint HeaderSize { get; }

        string VariantExtended { get; }

        string FullVersion { get; }

        string CommentExtended { get; }

        TargetType TargetSystem { get; }
    }
}
