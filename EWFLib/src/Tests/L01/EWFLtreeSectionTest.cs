/*
 * Checks that an ltree section is parsed, serialized and written back from a stored sample. Each
 * test's setup loads the sample bytes and places them after a zero-filled gap the size of a
 * section descriptor in a memory stream. It then wraps that stream in an L01 file io. Each test
 * reads the section through that io and compares the header size, the category and byte totals,
 * the serialized text, or a rewritten copy against the sample.
 */
namespace EWFLib.Tests.L01;

using System;
using System.IO;
using System.Linq;
using System.Text;

using ATADevices;

using EWFLib.L01;
using EWFLib.L01.Sections;
using EWFLib.Sections;

using NUnit.Framework;

using Assert = NUnit.Framework.Assert;

[Category("NeedsAbsentData")]
internal class EWFLtreeSectionTest
{
    [SetUp]
    public void SetUp()
    {
        // Must run before CreateDs, which sizes and fills its buffer from __SectionData.
        this.ReadSectionData();
        this.__Ds = this.CreateDs();
        this.__Io = CreateIo(this.__Ds);
    }

    private ByteBufferDataSource CreateDs() => new(this.CreateBufferForDS());

    private static EWFFileIo CreateIo(ByteBufferDataSource ds) =>
        new(ds, new EWFBufferPool(), EWFType.L01);

    private MemoryStream CreateBufferForDS()
    {
        // The first SECTION_DESCRIPTOR_SIZE bytes stay zero and the sample follows them, so the
        // buffer is the sample's length plus that gap.
        var buffer = new byte[this.__SectionData.Length + EWFSection.SECTION_DESCRIPTOR_SIZE];
        Array.Copy(this.__SectionData, 0, buffer, EWFSection.SECTION_DESCRIPTOR_SIZE, this.__SectionData.Length);

        return new MemoryStream(buffer);
    }

    private void ReadSectionData()
    {
        var path = Path.Combine("..", "..", "Tests", "L01", "ltree_section.1");
        this.__SectionData = File.ReadAllBytes(path);
    }

    [Test]
    public void ParseLtreeHeader()
    {
        var section = new EWFLtreeSection(default, 48, 48);
        section.Read(this.__Io);

        Assert.That(section.Header.DataSize, Is.EqualTo(5700));
    }

    [Test]
    public void ParseLtreeData()
    {
        var ltree = new EWFLtreeSection(default, 48, 48);
        ltree.Read(this.__Io);

        Assert.Multiple(() =>
        {
            Assert.That(ltree.Data.CategoriesCount, Is.EqualTo(5));
            Assert.That(ltree.Data.Records.TotalBytes, Is.EqualTo(261992470));
        });
    }

    [Test]
    public void SerializeLtreeData()
    {
        var section = new EWFLtreeSection(default, 48, 48);
        section.Read(this.__Io);

        var serialized = string.Join("\n", section.Data.Serialize());
        // The body after the ltree header is decoded as UTF-16 text and cut to the serialized
        // length, so only the part that Serialize reproduces is compared.
        var expected = Encoding.Unicode.GetString(this.__SectionData, LtreeHeader.SIZE, this.__SectionData.Length - LtreeHeader.SIZE).Take(serialized.Length);

        Assert.That(serialized, Is.EqualTo(expected));
    }

    [Test]
    public void ReadAndWrite()
    {
        var ltree = new EWFLtreeSection(default, 48, 48);
        ltree.Read(this.__Io);

        // The target already holds the same sample bytes before Write, and the comparison below
        // skips the descriptor gap in both buffers.
        var ds = this.CreateDs();
        ltree.Write(CreateIo(ds));

        ds.Buffer.Position = 0;
        this.__Ds.Buffer.Position = 0;

        var fromWrite = ds.Buffer.ToArray().Skip(EWFSection.SECTION_DESCRIPTOR_SIZE);
        var expected = this.__Ds.Buffer.ToArray().Skip(EWFSection.SECTION_DESCRIPTOR_SIZE);

        Assert.That(fromWrite, Is.EqualTo(expected));
    }

    private ByteBufferDataSource __Ds;

    private EWFFileIo __Io;

    private byte[] __SectionData;
}
