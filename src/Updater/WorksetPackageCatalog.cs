/*
 * Supplies the fixed workset packages as newly built PackageDefinition objects. Each package is a
 * list of WorksetDefinition entries that name the built-in categories, pipe classifications or
 * keywords the entry covers, with a MatchConfidence. BuiltInPackages builds all six in a set
 * order, and FindPackageDefinition scans that list for a Package value. The package builders reuse
 * private helpers for shared category lists and for the core link entries. When a Worksets list is
 * passed to CreateWorksets, entries are created and reported in list order.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Package = PELBEZA.Models.MechanicalPackage;
using PackageDefinition = PELBEZA.Models.WorksetPackageDefinition;
using WorksetDefinition = PELBEZA.Models.WorksetDefinition;
using MatchConfidence = PELBEZA.Models.MatchConfidence;

namespace Updater
{
    /// <summary>
    /// Built-in workset packages, one per mechanical discipline plus the shared core package.
    /// </summary>
    public static class PackageCatalog
    {
        /// <summary>
        /// These discipline names are plain literals in the class, while every title, subtitle,
        /// description, note and keyword in the package builders comes from LicenseStrings.
        /// </summary>
        private const string DcwDiscipline = "Domestic Cold Water";
        private const string DhwDiscipline = "Domestic Hot Water";
        private const string SanitaryDiscipline = "Sanitary";
        private const string VentDiscipline = "Vent";
        private const string StormDiscipline = "Storm";
        private const string FireWetDiscipline = "Fire Protection Wet";
        private const string FireDryDiscipline = "Fire Protection Dry";
        private const string FirePreActionDiscipline = "Fire Protection Pre-Action";
        private const string FireOtherDiscipline = "Fire Protection Other";
        private const string HydronicSupplyDiscipline = "Hydronic Supply";
        private const string HydronicReturnDiscipline = "Hydronic Return";
        private const string CondensateDiscipline = "Condensate Drain";
        private const string OtherDiscipline = "Other";

        /// <summary>
        /// Returns a new list on every call, so each WorksetDefinition that takes it owns its list,
        /// and changing one entry's Categories cannot reach another entry or a later build.
        /// </summary>
        private static List<BuiltInCategory> DuctCategories() => new()
        {
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_PlaceHolderDucts
        };

        /// <summary>
        /// Also a new list on each call. Every entry that uses it has Classification confidence and
        /// its own Classifications list. Since the category set is identical in all of them, only
        /// the classification values tell pipe entries apart, as with the two pipe entries of the
        /// combined plumbing package.
        /// </summary>
        private static List<BuiltInCategory> PipeCategories() => new()
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PlaceHolderPipes
        };

        /// <summary>
        /// Used only by the last entry of each of the five discipline packages, always with the aKb
        /// description and Manual confidence, and it is the only list paired with Manual
        /// confidence. GenericModel also sits in keyword entries, so these categories overlap with
        /// keyword-matched entries.
        /// </summary>
        private static List<BuiltInCategory> SupportCategories() => new()
        {
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_StructuralFraming
        };

        /// <summary>
        /// Builds six new definitions on each call in this fixed order, with CorePackage last.
        /// FindPackageDefinition returns the first match in this order.
        /// </summary>
        public static List<PackageDefinition> BuiltInPackages()
        {
            // The list is new on every call, so adding or removing packages in it changes nothing
            // for other callers.
            return new List<PackageDefinition>
            {
                HvacPackage(),
                FireFightingPackage(),
                PlumbingCombinedPackage(),
                PlumbingWaterSupplyPackage(),
                PlumbingDrainagePackage(),
                CorePackage()
            };
        }

        /// <summary>
        /// Builds the whole catalog on each call and returns the first definition whose Package
        /// matches. Returns null when the value has no entry in BuiltInPackages.
        /// </summary>
        public static PackageDefinition? FindPackageDefinition(Package package)
        {
            // Every call rebuilds all six packages to return one, so the returned object is never
            // an instance from an earlier call.
            foreach (var definition in BuiltInPackages())
            {
                // The six builders each set a different Package value, so at most one definition
                // can match here.
                if (definition.Package == package)
                {
                    return definition;
                }
            }

            // Reached only for a Package value that none of the six builders sets, so callers must
            // handle null.
            return null;
        }

        /// <summary>
        /// Eight entries: four duct groups matched by category alone, a pipe entry narrowed by four
        /// classification values, pipe insulation, equipment, and the manual supports entry. The
        /// Title is LicenseStrings.fZ. ClassifyByTitle returns that same value for its first token
        /// group, and CorePackage passes it as a link discipline.
        /// </summary>
        public static PackageDefinition HvacPackage()
        {
            // The pipe entry here shares its JG description with the FireFighting pipe entry.
            // CreateWorksets builds names only from project, discipline and Description, so the
            // two give the same workset name unless the discipline argument differs.
            return new PackageDefinition
            {
                Package = Package.Hvac,
                Title = LicenseStrings.fZ(),
                Subtitle = LicenseStrings.ajV(),
                Worksets = new List<WorksetDefinition>
                {
                    new WorksetDefinition
                    {
                        // The four duct entries have no Classifications or Keywords, and their
                        // category lists don't overlap, so each listed duct category falls in
                        // exactly one of them.
                        Description = LicenseStrings.ajv(),
                        Categories = DuctCategories(),
                        Confidence = MatchConfidence.Category,
                        Note = LicenseStrings.ajW()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.ajw(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_DuctAccessory },
                        Confidence = MatchConfidence.Category,
                        Note = LicenseStrings.ajX()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.ajx(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_DuctTerminal },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.agR(),
                        Categories = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_DuctInsulations,
                            BuiltInCategory.OST_DuctLinings
                        },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.JG(),
                        Categories = PipeCategories(),
                        Classifications = new List<string>
                        {
                            LicenseStrings.ajY(),
                            LicenseStrings.ajy(),
                            LicenseStrings.ajZ(),
                            LicenseStrings.JH()
                        },
                        Confidence = MatchConfidence.Classification,
                        Note = LicenseStrings.ajz()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKA(),
                        Categories = new List<BuiltInCategory>
                        { BuiltInCategory.OST_PipeInsulations },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKa(),
                        Categories = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_MechanicalEquipment,
                            (BuiltInCategory)(-2008232)
                        },
                        Confidence = MatchConfidence.Category,
                        Note = LicenseStrings.aKB()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKb(),
                        Categories = SupportCategories(),
                        Confidence = MatchConfidence.Manual,
                        Note = LicenseStrings.aKC()
                    }
                }
            };
        }

        /// <summary>
        /// Seven entries. SpecialityEquipment sits in two Keyword entries, and MechanicalEquipment
        /// sits in both the Category entry and the aKN entry, so keyword lists are what separate
        /// entries for those categories. The aKN entry is the only one in the catalog with
        /// IsOptional, and it also lists PipeCurves, which the pipe entry covers.
        /// </summary>
        public static PackageDefinition FireFightingPackage()
        {
            // Title is LicenseStrings.GA. ClassifyByTitle returns it for its second token group,
            // and CorePackage passes it as a link discipline.
            return new PackageDefinition
            {
                Package = Package.FireFighting,
                Title = LicenseStrings.GA(),
                Subtitle = LicenseStrings.aKc(),
                Worksets = new List<WorksetDefinition>
                {
                    new WorksetDefinition
                    {
                        // Pairs the shared pipe categories with four classification members that
                        // no other pipe entry in the catalog uses.
                        Description = LicenseStrings.JG(),
                        Categories = PipeCategories(),
                        Classifications = new List<string>
                        {
                            LicenseStrings.aKD(),
                            LicenseStrings.aKd(),
                            LicenseStrings.aKE(),
                            LicenseStrings.aKe()
                        },
                        Confidence = MatchConfidence.Classification,
                        Note = LicenseStrings.aKF()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKf(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_Sprinklers },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKG(),
                        Categories = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_SpecialityEquipment,
                            BuiltInCategory.OST_PlumbingFixtures
                        },
                        Keywords = new List<string>
                        {
                            LicenseStrings.aKg(),
                            LicenseStrings.aKH(),
                            LicenseStrings.aKh(),
                            LicenseStrings.aKI(),
                            LicenseStrings.aKi(),
                            LicenseStrings.aKJ()
                        },
                        Confidence = MatchConfidence.Keyword,
                        Note = LicenseStrings.aKj()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKK(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_MechanicalEquipment },
                        Confidence = MatchConfidence.Category,
                        Note = LicenseStrings.aKk()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKL(),
                        Categories = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_SpecialityEquipment,
                            BuiltInCategory.OST_GenericModel
                        },
                        Keywords = new List<string>
                        {
                            LicenseStrings.aKl(),
                            LicenseStrings.aKM(),
                            LicenseStrings.aKm()
                        },
                        Confidence = MatchConfidence.Keyword,
                        Note = LicenseStrings.aKj()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKN(),
                        IsOptional = true,
                        Categories = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_MechanicalEquipment,
                            BuiltInCategory.OST_PipeCurves
                        },
                        Keywords = new List<string>
                        {
                            LicenseStrings.aKn(),
                            LicenseStrings.aKO(),
                            LicenseStrings.aKo(),
                            LicenseStrings.aKP(),
                            LicenseStrings.aKp()
                        },
                        Confidence = MatchConfidence.Keyword,
                        Note = LicenseStrings.aKQ()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKb(),
                        Categories = SupportCategories(),
                        Confidence = MatchConfidence.Manual,
                        Note = LicenseStrings.aKq()
                    }
                }
            };
        }

        /// <summary>
        /// Six entries that combine supply and drainage. The first pipe entry holds the two
        /// classifications that PlumbingWaterSupplyPackage splits into two entries. The second
        /// holds the three that PlumbingDrainagePackage splits into two entries. The fixtures,
        /// equipment and insulation descriptions are shared with PlumbingWaterSupplyPackage, but
        /// the equipment note differs.
        /// </summary>
        public static PackageDefinition PlumbingCombinedPackage()
        {
            // Title aKR is not one of the values ClassifyByTitle returns, and neither are the
            // other two plumbing titles.
            return new PackageDefinition
            {
                Package = Package.PlumbingCombined,
                Title = LicenseStrings.aKR(),
                Subtitle = LicenseStrings.aKr(),
                Worksets = new List<WorksetDefinition>
                {
                    new WorksetDefinition
                    {
                        // The equipment entry below lists a category given as a raw integer next
                        // to MechanicalEquipment, and all three plumbing packages use this same
                        // pair.
                        Description = LicenseStrings.aKS(),
                        Categories = PipeCategories(),
                        Classifications = new List<string>
                        {
                            LicenseStrings.aKs(),
                            LicenseStrings.aKT()
                        },
                        Confidence = MatchConfidence.Classification
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKt(),
                        Categories = PipeCategories(),
                        Classifications = new List<string>
                        {
                            LicenseStrings.aKU(),
                            LicenseStrings.aKu(),
                            LicenseStrings.aKV()
                        },
                        Confidence = MatchConfidence.Classification,
                        Note = LicenseStrings.aKv()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKW(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_PlumbingFixtures },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKw(),
                        Categories = new List<BuiltInCategory>
                        {
                            (BuiltInCategory)(-2008234),
                            BuiltInCategory.OST_MechanicalEquipment
                        },
                        Confidence = MatchConfidence.Category,
                        Note = LicenseStrings.aKX()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKA(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_PipeInsulations },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKb(),
                        Categories = SupportCategories(),
                        Confidence = MatchConfidence.Manual,
                        Note = LicenseStrings.aKq()
                    }
                }
            };
        }

        /// <summary>
        /// Six entries. Each pipe entry holds a single classification, so the two values grouped in
        /// the combined package's first pipe entry go to separate worksets, and only the second
        /// carries a note. Insulation comes before fixtures here, which changes only the order in
        /// which worksets are created and reported.
        /// </summary>
        public static PackageDefinition PlumbingWaterSupplyPackage()
        {
            // Unlike PlumbingCombinedPackage, this package has no drainage pipe entry, and its
            // equipment entry keeps the same description and categories but uses the akA note.
            return new PackageDefinition
            {
                Package = Package.PlumbingWaterSupply,
                Title = LicenseStrings.aKx(),
                Subtitle = LicenseStrings.aKY(),
                Worksets = new List<WorksetDefinition>
                {
                    new WorksetDefinition
                    {
                        // Takes only aKs, while the next entry takes aKT.
                        Description = LicenseStrings.aKy(),
                        Categories = PipeCategories(),
                        Classifications = new List<string> { LicenseStrings.aKs() },
                        Confidence = MatchConfidence.Classification
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKZ(),
                        Categories = PipeCategories(),
                        Classifications = new List<string> { LicenseStrings.aKT() },
                        Confidence = MatchConfidence.Classification,
                        Note = LicenseStrings.aKz()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKA(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_PipeInsulations },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKW(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_PlumbingFixtures },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKw(),
                        Categories = new List<BuiltInCategory>
                        {
                            (BuiltInCategory)(-2008234),
                            BuiltInCategory.OST_MechanicalEquipment
                        },
                        Confidence = MatchConfidence.Category,
                        Note = LicenseStrings.akA()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKb(),
                        Categories = SupportCategories(),
                        Confidence = MatchConfidence.Manual,
                        Note = LicenseStrings.aKq()
                    }
                }
            };
        }

        /// <summary>
        /// Six entries. Fixtures and equipment use their own descriptions, akD and akd, instead of
        /// aKW and aKw. There is no pipe insulation entry, and a GenericModel keyword entry is
        /// added before the supports entry.
        /// </summary>
        public static PackageDefinition PlumbingDrainagePackage()
        {
            // The ake keyword entry lists GenericModel, which SupportCategories also holds, so
            // generic models here can fall under either that entry or the manual supports entry.
            return new PackageDefinition
            {
                Package = Package.PlumbingDrainage,
                Title = LicenseStrings.aka(),
                Subtitle = LicenseStrings.akB(),
                Worksets = new List<WorksetDefinition>
                {
                    new WorksetDefinition
                    {
                        // The three drainage classifications are split into aKU plus aKV here, and
                        // aKu alone in the next entry.
                        Description = LicenseStrings.akb(),
                        Categories = PipeCategories(),
                        Classifications = new List<string>
                        {
                            LicenseStrings.aKU(),
                            LicenseStrings.aKV()
                        },
                        Confidence = MatchConfidence.Classification,
                        Note = LicenseStrings.akC()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.akc(),
                        Categories = PipeCategories(),
                        Classifications = new List<string> { LicenseStrings.aKu() },
                        Confidence = MatchConfidence.Classification
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.akD(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_PlumbingFixtures },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.akd(),
                        Categories = new List<BuiltInCategory>
                        {
                            (BuiltInCategory)(-2008234),
                            BuiltInCategory.OST_MechanicalEquipment
                        },
                        Confidence = MatchConfidence.Category,
                        Note = LicenseStrings.akE()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.ake(),
                        Categories = new List<BuiltInCategory> { BuiltInCategory.OST_GenericModel },
                        Keywords = new List<string>
                        {
                            LicenseStrings.akF(),
                            LicenseStrings.akf(),
                            LicenseStrings.akG(),
                            LicenseStrings.akg(),
                            LicenseStrings.akH()
                        },
                        Confidence = MatchConfidence.Keyword,
                        Note = LicenseStrings.aKj()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aKb(),
                        Categories = SupportCategories(),
                        Confidence = MatchConfidence.Manual,
                        Note = LicenseStrings.aKq()
                    }
                }
            };
        }

        /// <summary>
        /// Twelve entries: a link entry with LinkRule aJN, seven keyword link entries from Core,
        /// levels and grids, a GenericModel keyword entry that also lists a raw integer category,
        /// spaces and zones, and VolumeOfInterest with CLines. Six of the seven link disciplines
        /// are values ClassifyByTitle returns; fX is not. Each of those six Core calls includes at
        /// least one token that ClassifyByTitle tests for its value.
        /// </summary>
        public static PackageDefinition CorePackage()
        {
            return new PackageDefinition
            {
                Package = Package.Core,
                Title = LicenseStrings.akh(),
                Subtitle = LicenseStrings.akI(),
                Worksets = new List<WorksetDefinition>
                {
                    new WorksetDefinition
                    {
                        // Has a LinkRule but no Categories, Keywords or LinkDiscipline, yet still
                        // uses Category confidence. Its aJN rule differs from the akx rule shared
                        // by every Core-built entry.
                        Description = LicenseStrings.aki(),
                        LinkRule = LicenseStrings.aJN(),
                        Confidence = MatchConfidence.Category,
                        Note = LicenseStrings.akJ()
                    },
                    Core(LicenseStrings.akj(), LicenseStrings.aDS(), LicenseStrings.akK(), LicenseStrings.akk(), LicenseStrings.zn()),
                    Core(LicenseStrings.akL(), LicenseStrings.CX(), LicenseStrings.zO(), LicenseStrings.aah(), LicenseStrings.akl()),
                    Core(LicenseStrings.akM(), LicenseStrings.fw(), LicenseStrings.akm(), LicenseStrings.akN(), LicenseStrings.aaJ()),
                    Core(LicenseStrings.akn(), LicenseStrings.fX(), LicenseStrings.zQ(), LicenseStrings.akO(), LicenseStrings.ako(), LicenseStrings.aaj()),
                    Core(LicenseStrings.akP(), LicenseStrings.fZ(), LicenseStrings.akp(), LicenseStrings.aaI(), LicenseStrings.zq()),
                    Core(LicenseStrings.akQ(), LicenseStrings.GA(), LicenseStrings.akq(), LicenseStrings.akR()),
                    Core(LicenseStrings.akr(), LicenseStrings.GB(), LicenseStrings.akS(), LicenseStrings.aks(), LicenseStrings.akT(), LicenseStrings.akt()),
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.iE(),
                        Categories = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_Levels,
                            BuiltInCategory.OST_Grids
                        },
                        Confidence = MatchConfidence.Category,
                        Note = LicenseStrings.akU()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.aku(),
                        Categories = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_GenericModel,
                            (BuiltInCategory)(-2000996)
                        },
                        Keywords = new List<string>
                        {
                            LicenseStrings.yz(),
                            LicenseStrings.akV(),
                            LicenseStrings.akv(),
                            LicenseStrings.akW()
                        },
                        Confidence = MatchConfidence.Keyword,
                        Note = LicenseStrings.aKj()
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.akw(),
                        Categories = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_MEPSpaces,
                            BuiltInCategory.OST_HVAC_Zones
                        },
                        Confidence = MatchConfidence.Category
                    },
                    new WorksetDefinition
                    {
                        Description = LicenseStrings.akX(),
                        Categories = new List<BuiltInCategory>
                        {
                            BuiltInCategory.OST_VolumeOfInterest,
                            BuiltInCategory.OST_CLines
                        },
                        Confidence = MatchConfidence.Category
                    }
                }
            };
        }

        /// <summary>
        /// Copies keywords into a new list, so the params array is not kept, and a call with no
        /// keywords gives an empty list. Each entry gets Keyword confidence, the akx LinkRule and
        /// the akY note, with the link discipline stored unchanged.
        /// </summary>
        private static WorksetDefinition Core(string description, string linkDiscipline, params string[] keywords)
        {
            return new WorksetDefinition
            {
                Description = description,
                LinkDiscipline = linkDiscipline,
                LinkRule = LicenseStrings.akx(),
                Keywords = new List<string>(keywords),
                Confidence = MatchConfidence.Keyword,
                Note = LicenseStrings.akY()
            };
        }
    }
}
