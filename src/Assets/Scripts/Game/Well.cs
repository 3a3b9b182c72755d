/*
 * Keeps every registered well in one static list and turns their positions into a protection value
 * from 0 to 1 for each cell. That value is painted as a blue overlay while a well is being placed
 * or is selected. Wells join the list when built or when loaded already built, and leave it on
 * shutdown. DrawOverlay briefly adds an unplaced well so the preview includes it.
 */
using System.Collections.Generic;
using Assets.Code.Interface;
using UnityEngine;

public class Well : MonoBehaviour, IOverlayUser {
    private Building b;
    public float minProtectionRadius = 4;
    public float maxProtectionRadius = 7;

    /// <summary>
    /// Shared by all wells; protection lookups and the overlay both read it.
    /// </summary>
    private static List<Well> wells = new List<Well>();

    private Building GetBuilding()
    {
        if (!b)
            b = GetComponent<Building>();

        return b;
    }

    private void OnFinishedLoad()
    {
        if ( GetBuilding().IsBuilt() )
        {
            RegisterWell( this );
        }
    }

    private static void RegisterWell( Well well )
    {
        wells.Add( well );
    }

    private static void DeregisterWell( Well well )
    {
        wells.Remove( well );
    }

    private static void RecreateWellMap()
    {
        for ( int z = 0; z < World.inst.GridHeight; ++z )
            for ( int x = 0; x < World.inst.GridWidth; ++x )
            {
                float v = Well.GetProtectionPercentageOfCell( World.inst.GetCellData( x, z ) );
                TerrainGen.inst.SetOverlayPixelColor( x, z, new Color( 0, 0, 1, v ) );
            }
        TerrainGen.inst.UpdateOverlayTextures();
    }

    public static float GetProtectionPercentageOfCell( Cell cell )
    {
        float val = 0;
        for ( int i = 0; i < wells.Count; ++i )
        {
            Vector3 p = wells[i].GetBuilding().GetCell().Position;
            Well well = wells[i];
            float dist = Vector3.Distance( p, cell.Position );
            // Inside any well's minimum radius the cell is fully protected and the search ends.
            if ( dist < well.minProtectionRadius )
            {
                return 1;
            }
            else if ( dist > well.maxProtectionRadius )
            {
                continue;
            }
            else
            {
                // Between the two radii, protection falls off linearly and adds up across wells.
                // With radii 4 and 7, a well 5.5 away gives (7 - 5.5) / 3 = 0.5, and two such
                // wells reach 1.
                val += (well.maxProtectionRadius - dist) / (well.maxProtectionRadius - well.minProtectionRadius);
            }
        }
        return Mathf.Clamp( val, 0, 1 );
    }

    public bool OverlayWhenPlacing { get { return true; } }
    public bool OverlayWhenSelected { get { return true; } }

    public void DrawOverlay()
    {
        // Registering and deregistering around the redraw lets a well being placed show its own
        // coverage without staying in the list.
        if ( !GetBuilding().IsPlaced() )
            RegisterWell( this );

        TerrainGen.inst.ClearOverlay();
        Well.RecreateWellMap();
        TerrainGen.inst.FadeOverlay( 1 );

        if ( !GetBuilding().IsPlaced() )
            DeregisterWell( this );
    }

    private void OnBuilt()
    {
        RegisterWell( this );
    }

    private void OnShutdown()
    {
        DeregisterWell( this );
    }
}
