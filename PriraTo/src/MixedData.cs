/*
 * Bundles arrays of several spectral result types in one object: auto spectra, cross spectra,
 * FRFs, coherence, phase-assigned spectra, and two further auto-spectrum arrays. The parameterless
 * constructor leaves every array null. For each of the five main types with a positive count, the
 * sized constructor creates that many entries, named from the matching name array and all sharing
 * one bin count. THDDatas and RubAndBuzzDatas are not filled by either constructor and stay null
 * until set from outside.
 */
using System.IO.Ports;

namespace PriraTo
{
    public class MixedData
    {
        public AutoSpectrumData[] autoSpectrumDatas { get; set; }
        public CrossSpectrumData[] crossSpectrumDatas { get; set; }
        public FRFData[] frfDatas { get; set; }
        public CoherenceData[] coherenceDatas { get; set; }
        public PhaseAssignedSpectrumData[] phaseAssignedSpectrumDatas { get; set; }
        public AutoSpectrumData[] THDDatas { get; set; }
        public AutoSpectrumData[] RubAndBuzzDatas { get; set; }
        
        public MixedData()
        {
            autoSpectrumDatas = null;
            crossSpectrumDatas = null;
            frfDatas = null;
            coherenceDatas = null;
            phaseAssignedSpectrumDatas = null;
            THDDatas = null;
            RubAndBuzzDatas = null;
        }
        public MixedData(int nbAutospectra, string[] nameAutospectra, int sizeAutospectra,
            int nbCrossspectra, string[] nameCrossspectra, int sizeCrossspectra,
            int nbFRF, string[] nameFRF, int sizeFRF,
            int nbCoherence, string[] nameCoherence, int sizeCoherence,
            int nbPhaseassignedspectra, string[] namePhaseassignedspectra, int sizePhaseassignedspectra)
        {
            //Autospectra
            if (nbAutospectra > 0)
            {
                // Each name array must hold at least as many entries as its count, or the loop
                // throws IndexOutOfRangeException. For example, nbAutospectra 2 with
                // sizeAutospectra 1024 gives two spectra of 1024 zeroed bins, named by the first
                // two names.
                this.autoSpectrumDatas = new AutoSpectrumData[nbAutospectra];
                for (int i = 0; i < nbAutospectra; i++)
                {
                    this.autoSpectrumDatas[i] = new AutoSpectrumData(nameAutospectra[i], sizeAutospectra);
                }
            }
            else
            {
                // A count of zero or below leaves the array null rather than empty, so readers
                // must check for null before using Length.
                this.autoSpectrumDatas = null;
            }
            //Cross Spectra
            if (nbCrossspectra > 0)
            {
                // Cross spectra are created with Reference set to false, and nothing here marks
                // any of them as the reference.
                this.crossSpectrumDatas = new CrossSpectrumData[nbCrossspectra];
                for (int i = 0; i < nbCrossspectra; i++)
                {
                    this.crossSpectrumDatas[i] = new CrossSpectrumData(nameCrossspectra[i], sizeCrossspectra);
                }
            }
            else
            {
                this.crossSpectrumDatas = null;
            }
            //FRF
            if (nbFRF > 0)
            {
                this.frfDatas = new FRFData[nbFRF];
                for (int i = 0; i < nbFRF; i++)
                {
                    this.frfDatas[i] = new FRFData(nameFRF[i], sizeFRF);
                }
            }
            else
            {
                this.frfDatas = null;
            }
            //Coherence
            if (nbCoherence > 0)
            {
                this.coherenceDatas = new CoherenceData[nbCoherence];
                for (int i = 0; i < nbCoherence; i++)
                {
                    this.coherenceDatas[i] = new CoherenceData(nameCoherence[i], sizeCoherence);
                }
            }
            else
            {
                this.coherenceDatas = null;
            }
            //Phase Assigned Spectra
            if (nbPhaseassignedspectra > 0)
            {
                // Phase-assigned spectra follow the same rule as the other blocks: one zeroed
                // entry per name, all of length sizePhaseassignedspectra.
                this.phaseAssignedSpectrumDatas = new PhaseAssignedSpectrumData[nbPhaseassignedspectra];
                for (int i = 0; i < nbPhaseassignedspectra; i++)
                {
                    this.phaseAssignedSpectrumDatas[i] = new PhaseAssignedSpectrumData(namePhaseassignedspectra[i], sizePhaseassignedspectra);
                }
            }
            else
            {
                this.phaseAssignedSpectrumDatas = null;
            }
        }
    }
}
