/*
 * Places instances of one family type in an evenly spaced grid over a rectangle and finds the
 * level closest to an elevation. The placement path activates the type if needed, maps normalized
 * coordinates from LoadProfile into model positions and creates each instance at Z zero, hosted on
 * a level when one is given. It then writes the height values and one key shared by the whole grid
 * through ParamWriter. The counting method runs the same placement and keeps only the number
 * of elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using App.Electrical;
using FenbeLio.Revit.Builders;

namespace CircuitExport
{
    /// <summary>
    /// Moteur de placement pour les pendants
    /// </summary>
    public static class FamilyGridBuilder
    {
        // Constantes
        private const double RAXE_FT_MAX = 3.280839895013123;    // 1 m
        private const double RZ_OFFSET_FT = 9.186351706036744;     // 2,8 m
        
        /// <summary>
        /// Place des pendants dans une grille
        /// </summary>
        public static int CountFamilyInstances(
            Document pDoc,
            FamilySymbol pFamilySymbol,
            double pMinX, double pMinY,
            double pMaxX, double pMaxY,
            Level pLevel,
            double pFinalHeightFt,
            int pRows, int pColumns,
            bool pIsRandomRotation,
            double pSeedValue)
        {
            // Runs the full placement and returns only its size, so it creates the same elements
            // as PlaceFamilyInstances.
            return PlaceFamilyInstances(pDoc, pFamilySymbol, pMinX, pMinY, pMaxX, pMaxY,
                pLevel, pFinalHeightFt, pRows, pColumns,
                pIsRandomRotation, pSeedValue).Count;
        }
        
        /// <summary>
        /// Version avec retour des elements
        /// </summary>
        public static List<FamilyInstance> PlaceFamilyInstances(
            Document pDoc,
            FamilySymbol pFamilySymbol,
            double pMinX, double pMinY,
            double pMaxX, double pMaxY,
            Level pLevel,
            double pFinalHeightFt,
            int pRows, int pColumns,
            bool pIsRandomRotation,
            double pSeedValue)
        {
            // Activer le symbol
            if (!pFamilySymbol.IsActive)
            {
                // An inactive type cannot be placed, and regenerating lets the activation take
                // effect before the first instance is created.
                pFamilySymbol.Activate();
                pDoc.Regenerate();
            }
            
            // Calculer les ecarts
            double deltaX = pMaxX - pMinX;
            double deltaY = pMaxY - pMinY;
            
            // Instances start at Z zero, and their final height comes from the parameter values
            // written after creation.
            double zPlacement = 0;
            int totalPts = pRows * pColumns;
            // The key is computed once for the whole grid and written to every instance; without
            // random rotation it is the fixed value 100.
            int angleKey = pIsRandomRotation ? LoadProfile.GetLimitPerPart(pSeedValue, totalPts) : 100;
            
            // Generer les points normalises
            List<double> xItems = LoadProfile.GetMidpoints(pColumns).ToList();
            List<double> yItems = LoadProfile.GetMidpoints(pRows).ToList();
            
            List<FamilyInstance> createdElements = new List<FamilyInstance>();
            
            // Boucle de placement
            foreach (double ptY in yItems)
            {
                // A normalized value maps linearly into the rectangle, e.g. value 0.5 with pMinY 0
                // and pMaxY 10 gives posY 5.
                double posY = pMinY + (ptY * deltaY);
                
                foreach (double ptX in xItems)
                {
                    double posX = pMinX + (ptX * deltaX);
                    
                    XYZ pos = new XYZ(posX, posY, zPlacement);
                    FamilyInstance fi;
                    
                    // With no level given, the overload that takes no level creates the instance.
                    if (pLevel != null)
                    {
                        fi = pDoc.Create.NewFamilyInstance(
                            pos, pFamilySymbol, pLevel, StructuralType.NonStructural);
                    }
                    else
                    {
                        fi = pDoc.Create.NewFamilyInstance(
                            pos, pFamilySymbol, StructuralType.NonStructural);
                    }
                    
                    ParamWriter.SetElevacaoDoPonto(fi, RZ_OFFSET_FT);
                    // The two written values add up to the requested height, e.g. pFinalHeightFt
                    // 10 leaves about 0.814 ft on top of the 9.186 ft offset.
                    ParamWriter.SetElevacaoDoNivel(fi, pFinalHeightFt - RZ_OFFSET_FT);
                    ParamWriter.SetPotenciaAparente(fi, angleKey);
                    
                    createdElements.Add(fi);
                }
            }
            
            return createdElements;
        }
        
        /// <summary>
        /// Recupere le level le plus proche
        /// </summary>
        public static Level FindNearestLevel(Document pDoc, double pTargetZ)
        {
            List<Level> levels = new FilteredElementCollector(pDoc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .ToList();
            
            // A document with no levels yields null, so callers must handle a missing level.
            if (levels.Count == 0)
            {
                return null;
            }
            
            Level closestLevel = levels[0];
            double minDiff = Math.Abs(closestLevel.Elevation - pTargetZ);
            
            // Strict less-than keeps the earlier level on ties, e.g. levels at 0 and 10 with a
            // target of 5 return whichever was collected first.
            foreach (Level lv in levels.Skip(1))
            {
                double currDiff = Math.Abs(lv.Elevation - pTargetZ);
                if (currDiff < minDiff)
                {
                    minDiff = currDiff;
                    closestLevel = lv;
                }
            }
            
            return closestLevel;
        }
    }
}
