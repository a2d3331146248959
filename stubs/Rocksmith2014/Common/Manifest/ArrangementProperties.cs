// Stand-in for Rocksmith2014.Common.Manifest: the arrangement property flags of a manifest entry
// (0 or 1 each), named as in the manifest JSON.
namespace Rocksmith2014.Common.Manifest;

public sealed class ArrangementProperties
{
    public ArrangementProperties(
        byte represent, byte bonusArr, byte standardTuning, byte nonStandardChords, byte barreChords,
        byte powerChords, byte dropDPower, byte openChords, byte fingerPicking, byte pickDirection,
        byte doubleStops, byte palmMutes, byte harmonics, byte pinchHarmonics, byte hopo, byte tremolo,
        byte slides, byte unpitchedSlides, byte bends, byte tapping, byte vibrato, byte fretHandMutes,
        byte slapPop, byte twoFingerPicking, byte fifthsAndOctaves, byte syncopation, byte bassPick,
        byte sustain, byte pathLead, byte pathRhythm, byte pathBass, byte routeMask)
    {
        this.represent = represent;
        this.bonusArr = bonusArr;
        this.standardTuning = standardTuning;
        this.nonStandardChords = nonStandardChords;
        this.barreChords = barreChords;
        this.powerChords = powerChords;
        this.dropDPower = dropDPower;
        this.openChords = openChords;
        this.fingerPicking = fingerPicking;
        this.pickDirection = pickDirection;
        this.doubleStops = doubleStops;
        this.palmMutes = palmMutes;
        this.harmonics = harmonics;
        this.pinchHarmonics = pinchHarmonics;
        this.hopo = hopo;
        this.tremolo = tremolo;
        this.slides = slides;
        this.unpitchedSlides = unpitchedSlides;
        this.bends = bends;
        this.tapping = tapping;
        this.vibrato = vibrato;
        this.fretHandMutes = fretHandMutes;
        this.slapPop = slapPop;
        this.twoFingerPicking = twoFingerPicking;
        this.fifthsAndOctaves = fifthsAndOctaves;
        this.syncopation = syncopation;
        this.bassPick = bassPick;
        this.sustain = sustain;
        this.pathLead = pathLead;
        this.pathRhythm = pathRhythm;
        this.pathBass = pathBass;
        this.routeMask = routeMask;
    }

    public byte represent { get; }
    public byte bonusArr { get; }
    public byte standardTuning { get; }
    public byte nonStandardChords { get; }
    public byte barreChords { get; }
    public byte powerChords { get; }
    public byte dropDPower { get; }
    public byte openChords { get; }
    public byte fingerPicking { get; }
    public byte pickDirection { get; }
    public byte doubleStops { get; }
    public byte palmMutes { get; }
    public byte harmonics { get; }
    public byte pinchHarmonics { get; }
    public byte hopo { get; }
    public byte tremolo { get; }
    public byte slides { get; }
    public byte unpitchedSlides { get; }
    public byte bends { get; }
    public byte tapping { get; }
    public byte vibrato { get; }
    public byte fretHandMutes { get; }
    public byte slapPop { get; }
    public byte twoFingerPicking { get; }
    public byte fifthsAndOctaves { get; }
    public byte syncopation { get; }
    public byte bassPick { get; }
    public byte sustain { get; }
    public byte pathLead { get; }
    public byte pathRhythm { get; }
    public byte pathBass { get; }
    public byte routeMask { get; }
}
