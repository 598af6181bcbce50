/*
 * Checks the electrical sizing lookups against fixed expected values: the cable table by
 * installation method, conductor scheme and section, conductor counts per scheme, conductor
 * section choice by current, grouping correction factors and breaker ratings. Each fact calls
 * static methods with literal inputs, so the facts share no state.
 */
using App.Electrical;
using FenbeLio.Core;
using Xunit;

namespace FenbeLio.Tests
{
    /// <summary>NBR 5410 rules that panel sizing rests on: cable table, ampacity, grouping, breakers.</summary>
    public class SizingRulesTests
    {
        [Fact]
        public void Cable_table_is_embedded_and_looks_up_by_method_scheme_and_section()
        {
            // The padded lower-case scheme still matches, so the lookup trims the scheme and
            // ignores its case.
            Assert.Equal("(24A) 1x F#2,5, 1x N#2,5, 1x PE#2,5 - FNT B1", CableTableCatalog.GetConduitSize(MetodoInstalacaoNBR.B1, " fnt ", 2.5));
            // A method with no entry for this scheme, or a zero section on the next line, gives
            // null rather than a string.
            Assert.Null(CableTableCatalog.GetConduitSize(MetodoInstalacaoNBR.F, "FNT", 2.5));
            Assert.Null(CableTableCatalog.GetConduitSize(MetodoInstalacaoNBR.B1, "FNT", 0));
            Assert.Equal(3, CableTableCatalog.GetConductorCount("FFFNT"));
            Assert.Equal(2, CableTableCatalog.GetConductorCount("FN"));
            // An unknown scheme counts as zero conductors instead of throwing.
            Assert.Equal(0, CableTableCatalog.GetConductorCount("XYZ"));
        }

        [Fact]
        public void Ampacity_picks_the_smallest_section_that_carries_the_current_above_the_minimum()
        {
            // With method B1, a count of 3, 30 A and a 2.5 minimum, the expected section is 6.
            Assert.Equal(6, ConductorAmpacity.SelectConductorSection(MetodoInstalacaoNBR.B1, 3, 30, 2.5));
            Assert.Equal(25, ConductorAmpacity.SelectConductorSection(MetodoInstalacaoNBR.F, 2, 10, 1.5));
            // A current beyond the table (500 A) and a zero current both yield 0, not a section.
            Assert.Equal(0, ConductorAmpacity.SelectConductorSection(MetodoInstalacaoNBR.C, 3, 500, 1.5));
            Assert.Equal(0, ConductorAmpacity.SelectConductorSection(MetodoInstalacaoNBR.C, 3, 0, 1.5));
        }

        [Fact]
        public void Grouping_factor_and_breaker_follow_the_tables()
        {
            Assert.Equal(1.0, GroupingFactors.GetCorrectionFactor(MetodoInstalacaoNBR.B1, 1));
            Assert.Equal(0.7, GroupingFactors.GetCorrectionFactor(MetodoInstalacaoNBR.B1, 3));
            Assert.Equal(0.5, GroupingFactors.GetCorrectionFactor(MetodoInstalacaoNBR.B1, 10));
            // A current equal to a rating keeps that rating, 20.1 moves up to 25, and 1000 is
            // capped at 800.
            Assert.Equal(20, BreakerSizing.SelectBreakerSize(20));
            Assert.Equal(25, BreakerSizing.SelectBreakerSize(20.1));
            Assert.Equal(800, BreakerSizing.SelectBreakerSize(1000));
        }
    }
}
