/*
 * Binds NX menu actions to static callbacks that set up and run a topology optimization for the
 * work part. Startup initializes the solver, obtains the session, registers the application and
 * maps each action name to a callback. Most callbacks follow one pattern: Sync loads the shared
 * FrustumApp state from the work part, a dialog is shown, Save writes the state back, and a
 * finally block disposes the dialog, while exceptions go to a message box and Continue is
 * returned. SetupOptimizationCB also reserves a license, moves the work coordinate system and
 * exports solver input beside the part, undoing both in its finally block.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using NXOpen;
using NXOpen.UF;
using NXOpen.Features;
using NXOpen.Utilities;
using System.IO;
using LannoLix.Core.Data;
using LannoLix.Core.Utils;
using LannoLix.Core.Application;
using LannoLix.Core.Data.Features;
using LannoLix.UI;
using MenuBar = NXOpen.MenuBar;
using Facet = NXOpen.Facet;


public class Program
{
    // class members
    private static Session theSession = null;
    /// <summary>
    /// Obtained when the class is first used, whereas theSession stays null until Startup assigns
    /// it; every callback reads theSession.Parts.Work, so each relies on Startup having run first.
    /// </summary>
    private static UI theUI = UI.GetUI();

    /// <summary>
    /// Only raises the static isDisposeCalled flag; no dialog, license or NX object is released
    /// here.
    /// </summary>
    public void Dispose()
    {
        try
        {
            isDisposeCalled = true;
        }
        catch (NXOpen.NXException ex)
        {
        }

    }

    /// <summary>
    /// Sync runs first so the dialog edits the state stored in the work part, and Save runs after
    /// Show returns so the edits are written back. Without a design space only an information box
    /// appears. Any exception, including one from Sync, is shown with its full text in an error
    /// box, and the finally block disposes the dialog whether or not Show completed.
    /// </summary>
    public static MenuBar.MenuBarManager.CallbackStatus ManageLoadCasesCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        UIManageLoadCases mgrLoadCaseDialog = null;
        try
        {
            // DesignSpace is read only after Sync, so the check reflects the current work part.
            FrustumApp.Sync(theSession.Parts.Work); 
            if (FrustumApp.DesignSpace != null)
            {
                mgrLoadCaseDialog = new UIManageLoadCases(FrustumApp.Application, FrustumApp.ObjectMapper, string.Empty, string.Empty);
                mgrLoadCaseDialog.Show();
                // Skipped when the constructor or Show throws, so nothing is saved for a failed
                // dialog.
                FrustumApp.Save(theSession.Parts.Work); 
            }
            else
            {
                theUI.NXMessageBox.Show("Frustum TopOpt", NXOpen.NXMessageBox.DialogType.Information, "No design space found.");
            }
        }
        catch (Exception ex)
        {
            theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
        }
        finally
        {
            // Runs on every path, so the dialog is disposed even after an exception; the null
            // check covers the no-design-space branch where none was created.
            if (mgrLoadCaseDialog != null)
            {
                mgrLoadCaseDialog.Dispose();
            }
            mgrLoadCaseDialog = null;
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }
    /// <summary>
    /// Same Sync, Show, Save and dispose sequence as ManageLoadCasesCB, but when no design space is
    /// found it returns without any message.
    /// </summary>
    public static MenuBar.MenuBarManager.CallbackStatus ManageGlobalLoadsCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        UIManageGlobalLoads mgrGlobalLoads = null;
        try
        {
            FrustumApp.Sync(theSession.Parts.Work); 
            if (FrustumApp.DesignSpace != null)
            {
                mgrGlobalLoads = new UIManageGlobalLoads(FrustumApp.Application);
                mgrGlobalLoads.Show();
                FrustumApp.Save(theSession.Parts.Work); 
            }
        }
        catch (Exception ex)
        {
            theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
        }
        finally
        {
            if (mgrGlobalLoads != null)
            {
                mgrGlobalLoads.Dispose();
            }
            mgrGlobalLoads = null;
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

    /// <summary>
    /// Unlike the other dialogs, this one is shown without requiring a design space. Afterwards, if
    /// a design space exists and the workflow was not reset, body colors are rebuilt and the state
    /// is saved; if ResetWorkflow is set, the workflow is cleared from the work part instead and
    /// nothing is saved here.
    /// </summary>
    public static MenuBar.MenuBarManager.CallbackStatus DesignSpaceCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        UISelectDesignSpace mgrSelDesignSpace = null;
    
        try
        {
            NXOpen.Assemblies.Component root = theSession.Parts.Work.ComponentAssembly.RootComponent;
            FrustumApp.Sync(theSession.Parts.Work); 
            // The dialog receives FrustumApp itself rather than its Application; DesignSpace and
            // ResetWorkflow are read only after Show returns.
            mgrSelDesignSpace = new UISelectDesignSpace(FrustumApp);
            mgrSelDesignSpace.Show();

            if (FrustumApp.DesignSpace != null && !FrustumApp.ResetWorkflow)
            {

                // First pass clears the color of every body, scenery bodies included;
                // ClearDesignSpaceColor takes no body argument, so the loop selects each body
                // through CurrentBody.
                foreach (FrDesignSpace body in FrustumApp.Application.Bodies)
                {
                    FrustumApp.Application.CurrentBody = body.designSpaceName;
                    FrustumApp.ClearDesignSpaceColor();
                }

                // Second pass runs only after every body was cleared, so a scenery body stays
                // uncolored while each non-scenery body is colored again and synchronized with the
                // work part through ObjectMapper.
                foreach (FrDesignSpace ds in FrustumApp.Application.Bodies)
                {
                    if(!ds.bSceneryBody)
                    { 
                        FrustumApp.Application.CurrentBody = ds.designSpaceName;
                        FrustumApp.SetDesignSpaceColor(false);
                        FrustumApp.ObjectMapper.Synchronize(FrustumApp.Application, theSession.Parts.Work);
                    }
                }

                FrustumApp.Save(theSession.Parts.Work); 
            }

            //clear the env if opt workflow get reset
            if(FrustumApp.ResetWorkflow)
            {
                // ResetWorkflow is read after the dialog closes; this branch and the
                // recolor-and-save branch above are mutually exclusive.
                FrustumApp.ClearFrustumWorkflow(theSession.Parts.Work);
            }

        }
        catch (Exception ex)
        {
            theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
        }
        finally
        {
            if (mgrSelDesignSpace != null)
            {
                mgrSelDesignSpace.Dispose();
            }
            mgrSelDesignSpace = null;
        }

        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

    /// <summary>
    /// Reserves a license, checks materials and load cases (creating a default load case where one
    /// is missing), exports the bodies and related geometry to STL, writes solver, logger and
    /// recipe files, then shows the setup dialog. If the dialog sets bRunOptimization and the job
    /// reports eALLDONE, results are loaded and shown. Every return after the license step passes
    /// through the finally block, which restores the work coordinate system if it was moved,
    /// releases the license and disposes the dialog.
    /// </summary>
    public static MenuBar.MenuBarManager.CallbackStatus SetupOptimizationCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        UISetupOptimization mgrSetupOpt = null;

        // Start as zeros; the finally block treats a matrix that is still all zeros as never
        // captured and skips restoring the work coordinate system.
        NXOpen.Point3d oldWCSPt = new NXOpen.Point3d(0, 0, 0);
        NXOpen.Matrix3x3 oldInvMat = new NXOpen.Matrix3x3();
        // Set true only after ReorientCoordinateSystemToAbsolute returns, so an exception before
        // that point never triggers a restore.
        bool needCSReposition = false;

        // featureID is the license feature reserved and appID the application it is held under;
        // every release calls ReleaseAll(appID) rather than using the returned token.
        var featureID = "sc_des_topol_opt";
        var appID = "LannoLix";
        var licenseReserved = false;

        try
        {
            NXOpen.Session.LicenseReservationToken licenseToken = theSession.LicenseManager.Reserve(featureID, appID);
            licenseReserved = true;
        }
        catch (NXOpen.NXException licenseError)
        {
            // Either failure returns before any state or coordinate system is touched, so there is
            // nothing to undo.
            theUI.NXMessageBox.Show("TopOpt License Check", NXOpen.NXMessageBox.DialogType.Information, "Unable to validate TopOpt License");
            return MenuBar.MenuBarManager.CallbackStatus.Continue;
        }
        catch (System.Exception licenseError)
        {
            theUI.NXMessageBox.Show("TopOpt License Check", NXOpen.NXMessageBox.DialogType.Information, "Unable to validate TopOpt License");
            return MenuBar.MenuBarManager.CallbackStatus.Continue;
        }
        
        try
        {
            // If Sync finds no design space the whole block is skipped without a message, and the
            // finally block only releases the license.
            FrustumApp.Sync(theSession.Parts.Work); 
            if (FrustumApp.DesignSpace != null && licenseReserved)
            {

                // bLoadCaseFound becomes true on every non-scenery body iteration, so it stays
                // false only when all bodies are scenery bodies or there are none.
                bool bLoadCaseFound = false;
                bool bMaterialFound = true;

                // Hands back the current origin and matrix of the work coordinate system so the
                // finally block can put it back.
                SiemensNXObjectMapper.ReorientCoordinateSystemToAbsolute(out oldWCSPt, out oldInvMat);
                needCSReposition = true;

                // For each non-scenery body: recolor it, synchronize it with the work part, and
                // make sure it has at least one load case.
                foreach (FrDesignSpace body in FrustumApp.Application.Bodies)
                {
                    if(body.bSceneryBody)
                        continue;

                    FrustumApp.Application.CurrentBody = body.designSpaceName;
                    FrustumApp.SetDesignSpaceColor(false);
                    FrustumApp.ObjectMapper.Synchronize(FrustumApp.Application, theSession.Parts.Work);
                    // A body that already has load cases counts as found and keeps them unchanged.
                    if (FrustumApp.Application.LoadCases.Count > 0)
                    {
                        bLoadCaseFound = true;
                        continue;
                    }

                    // A body with no load cases gets one named "Load Case 1". Every feature node
                    // lacking that key receives a new FrLoadCase; with three nodes of which one
                    // already has it, two are added. The name is then appended to LoadCases
                    // unconditionally and to loadCases only if absent.
                    string name = "Load Case 1";
                    foreach (FrFeatureNode featNode in FrustumApp.Application.FeatureHierarchy.nodeList)
                    {
                        if (!featNode.feature.loadCases.ContainsKey(name))
                        {
                            FrLoadCase loadCase = new FrLoadCase();
                            loadCase.name = name;
                            featNode.feature.loadCases.Add(loadCase.name, loadCase);
                        }
                    }

                    FrustumApp.Application.LoadCases.Add(name);
                    if (!FrustumApp.Application.loadCases.Contains(name))
                    {
                        FrustumApp.Application.loadCases.Add(name);
                    }
                    bLoadCaseFound = true;
                }


                // Checks all bodies, scenery bodies included, and stops at the first whose
                // material MASS_DENSITY is zero or negative, treating that as no material
                // assigned.
                bMaterialFound = true;
                foreach (FrDesignSpace body in FrustumApp.Application.Bodies)
                {
                    FrustumApp.Application.CurrentBody = body.designSpaceName;
                    if (FrustumApp.Application.DesignSpace.material.MASS_DENSITY <= 0)
                    {
                        bMaterialFound = false;
                        break;
                    }
                }

                // Tested before the load-case flag, so a model missing both reports the material
                // message. The license is released here and licenseReserved cleared so the finally
                // block does not release it again; the finally block still restores the coordinate
                // system.
                if (!bMaterialFound)
                {
                    if (licenseReserved)
                    {
                        theSession.LicenseManager.ReleaseAll(appID);
                        licenseReserved = false;
                    }

                    theUI.NXMessageBox.Show("Setup Optimization", NXOpen.NXMessageBox.DialogType.Information, "No material assigned to a design space or a scenery body ");
                    return MenuBar.MenuBarManager.CallbackStatus.Continue;
                }

                if (!bLoadCaseFound)
                {
                    if (licenseReserved)
                    {
                        theSession.LicenseManager.ReleaseAll(appID);
                        licenseReserved = false;
                    }

                    theUI.NXMessageBox.Show("Setup Optimization", NXOpen.NXMessageBox.DialogType.Information, "No design spaces with load cases found.");
                    return MenuBar.MenuBarManager.CallbackStatus.Continue;
                }

                //begin - export all model to stl folder -> save setting -> collect model info
                SiemensNXServer server = new SiemensNXServer(FrustumApp.ObjectMapper);

                NXOpen.Part workPart = theSession.Parts.Work;
                // The job folder is FrTemp beside the part file: a part at C:\work\bracket.prt
                // gives C:\work\FrTemp\. An UnauthorizedAccessException raised anywhere in this
                // block is caught below and reported as a request to save the part.
                String PATH_NX_FILE = workPart.FullPath;
                FileInfo fi = new FileInfo(PATH_NX_FILE);
                string outputFolder = fi.DirectoryName + "\\";
                string tempOutputFolder = "FrTemp" + "\\";
                // All files written below go into the INPUT_FOLDER, INPUT_JSON_FILE and
                // INPUT_RECIPE_FILE of the job built for this folder.
                FrJob job = FrustumApp.Job(outputFolder + tempOutputFolder);

                // A job already meshing or with solver output returns silently; the finally block
                // still restores the coordinate system and releases the license.
                if (job.status == LannoLix.Core.Application.FrJob.FrJobStatus.eMESHING)
                { 
                    return MenuBar.MenuBarManager.CallbackStatus.Continue;
                }
                if (job.status == LannoLix.Core.Application.FrJob.FrJobStatus.eSOLVERDONE)
                { 
                    return MenuBar.MenuBarManager.CallbackStatus.Continue;
                }

                // Not a facet count but a running index for mesh file names: every "model" in
                // DEFAULT_MODEL_NAME becomes "model-0" for the first body, "model-1" for the
                // second, and so on. This loop includes scenery bodies.
                int nFacets = 0;
                //export all design spaces to stl and save the mesh paths
                foreach (FrDesignSpace body in FrustumApp.Application.Bodies)
                {
                    FrustumApp.Application.CurrentBody = body.designSpaceName;
                    FrustumApp.Application.DesignSpace.meshPath = FrDesignSpace.DEFAULT_MODEL_NAME.Replace("model", "model-" + nFacets++);
                    
                    int totalFacets = -1;
                    double deviation = -1.0;
                    // adjcTol stays 0.003 for every export in this iteration, including draft and
                    // connector geometry.
                    double adjcTol = 0.003;
                    if (FrustumApp.DesignSpace is Body)
                    {
                        // For an NXOpen.Body, retries with a size limit stepping from 10000 down
                        // to 2000 by 1000, at most nine exports to the same file, stopping once
                        // the count is 10000 or fewer; 14000 facets at 10000 then 9500 at 9000
                        // stops after the second try. If calculateTriangleTol returns zero or
                        // less, no export happens and totalFacets keeps its previous value; at -1
                        // that is at most 10000, so the loop stops.
                        for (int sizeLimitE3 = 10000; sizeLimitE3 >= 2000; sizeLimitE3 -= 1000)
                        {
                            deviation = server.calculateTriangleTol(FrustumApp.DesignSpace, sizeLimitE3);
                            if (deviation > 0)
                            {
                                totalFacets = server.ExportSTL(job.INPUT_FOLDER + FrustumApp.Application.DesignSpace.meshPath, FrustumApp.DesignSpace, adjcTol, deviation);
                            }
                            if (totalFacets <= 10000)
                                break;
                        }
                    }
                    else
                    {
                        // Faceted bodies get one tolerance computed at a limit of 10000; any other
                        // geometry uses a fixed 0.003. Either way there is a single export with no
                        // retry.
                        if (FrustumApp.DesignSpace is Facet.FacetedBody)
                        {
                            deviation = server.calculateTriangleTol(FrustumApp.DesignSpace, 10000.0);
                        }
                        else
                            deviation = 0.003;
                        totalFacets = server.ExportSTL(job.INPUT_FOLDER + FrustumApp.Application.DesignSpace.meshPath, FrustumApp.DesignSpace, adjcTol, deviation);
                    }
                    

                    // A count above 10000, or a negative count from a failed or skipped export,
                    // asks whether to continue. A reply of 2 clears the job, ignoring any error
                    // from clear, releases the license and returns; any other reply carries on
                    // with the mesh as exported.
                    if (totalFacets > 10000 || totalFacets < 0)
                    {
                        string message = "large number of facets found. Performance may be slow.\n  -Consider defeaturing the model or otherwise reducing triangle count.\n\n                                        Continue?";
                        int result = theUI.NXMessageBox.Show("Design Space", NXOpen.NXMessageBox.DialogType.Question, "Triangle mesh with " + message);
                        if (result == 2)
                        {
                            try
                            {
                                job.clear();
                            }
                            catch (Exception ex)
                            {}

                            if (licenseReserved)
                            {
                                theSession.LicenseManager.ReleaseAll(appID);
                                licenseReserved = false;
                            }

                            if (mgrSetupOpt != null)
                            {
                                mgrSetupOpt.Dispose();
                            }
                            mgrSetupOpt = null;
                            return MenuBar.MenuBarManager.CallbackStatus.Continue;
                        }
                    }

                    //for draft surface
                    if (FrustumApp.Application.ManufacturingConstraints.draftType == "Surface")
                    {
                        // A body found under the draft feature name is exported with ExportSTL;
                        // otherwise a face of that name is exported with ExportSTLWithCreator. The
                        // file is named from the entity Tag and only that name, not the folder, is
                        // stored in draftFaceFeatureFilePath; if neither is found the stored path
                        // is left as it was. This sits inside the body loop, so it repeats for
                        // each body and rewrites the same file.
                        NXOpen.Body draftBody = SiemensNXObjectMapper.FindBody(FrustumApp.Application.ManufacturingConstraints.draftFaceFeatureName, false);
                        if (draftBody != null)
                        {
                            String bodyEntityFileName = draftBody.Tag.ToString() + ".stl";
                            string draftMeshPath = job.INPUT_FOLDER + bodyEntityFileName;
                            server.ExportSTL(draftMeshPath, draftBody, adjcTol, deviation);
                            FrustumApp.Application.ManufacturingConstraints.draftFaceFeatureFilePath = bodyEntityFileName;
                        }
                        else
                        {
                            NXOpen.Face draftFace = SiemensNXObjectMapper.FindFace(FrustumApp.Application.ManufacturingConstraints.draftFaceFeatureName, false);
                            if (draftFace != null)
                            {
                                String faceEntityFileName = draftFace.Tag.ToString() + ".stl";
                                string draftMeshPath = job.INPUT_FOLDER + faceEntityFileName;
                                server.ExportSTLWithCreator(draftMeshPath, draftFace, adjcTol, deviation);
                                FrustumApp.Application.ManufacturingConstraints.draftFaceFeatureFilePath = faceEntityFileName;
                            }
                        }
                    }

                    //for connector bodies
                    foreach (var node in FrustumApp.Application.FeatureHierarchy.nodeList)
                    {   //holes are inside the feature connection node
                        // Hierarchy geometry is exported inside the body loop as well, reusing
                        // adjcTol and the deviation last computed for the current body. Each file
                        // is named from the Tag of the body found by name, or failing that the
                        // feature, and meshPath is set only when one is found.
                        if (node.feature.eType == FrFeature.FeatureType.eCONNECTION)
                        {
                            FrConnectionProperty conn = node.feature.geometry as FrConnectionProperty;
                            foreach (var feature in conn.connectionFeatures)
                            {
                                // Direct cast: a connection feature whose geometry is not
                                // FrMeshProperty throws here, and the outer catch shows the error.
                                var profile = (FrMeshProperty)feature.geometry;

                                //export body to stl
                                NXOpen.Body profileBody = SiemensNXObjectMapper.FindBody(feature.name, false);
                                if (profileBody != null)
                                {
                                    profile.meshPath = profileBody.Tag.ToString() + ".stl";
                                    server.ExportSTL(job.INPUT_FOLDER + profile.meshPath, profileBody, adjcTol, deviation);
                                }
                                else
                                {
                                    NXOpen.Features.Feature profileBossBody = SiemensNXObjectMapper.FindFeature(feature.name, false);

                                    if (profileBossBody != null)
                                    {
                                        profile.meshPath = profileBossBody.Tag.ToString() + ".stl";
                                        server.ExportSTL(job.INPUT_FOLDER + profile.meshPath, profileBossBody, adjcTol, deviation);

                                    }
                                }
                            }
                        }
                        //for secd bodies
                        else if (node.feature.geometry is FrMeshProperty && node.bInOptimization)
                        {
                            // Non-connection nodes are exported only when their geometry is
                            // FrMeshProperty and bInOptimization is set; lookup and naming match
                            // the connection case.
                            var profile = (FrMeshProperty)node.feature.geometry;

                            //export body to stl
                            NXOpen.Body profileBody = SiemensNXObjectMapper.FindBody(node.name, false);
                            if (profileBody != null)
                            {
                                profile.meshPath = profileBody.Tag.ToString() + ".stl";
                                server.ExportSTL(job.INPUT_FOLDER + profile.meshPath, profileBody, adjcTol, deviation);
                            }
                            else
                            {
                                NXOpen.Features.Feature profileBossBody = SiemensNXObjectMapper.FindFeature(node.name, false);

                                if (profileBossBody != null)
                                {
                                    profile.meshPath = profileBossBody.Tag.ToString() + ".stl";
                                    server.ExportSTL(job.INPUT_FOLDER + profile.meshPath, profileBossBody, adjcTol, deviation);

                                }
                            }
                        }
                    }
                }

                // Assembly models serialize the whole Application; single parts serialize only
                // optimizationSetup. Logger configs and the recipe are written in both cases.
                if (FrustumApp.Application.isAssembly)
                { 
                    FrustumApp.Application.serializer.ExportAssemblySolverJson(job.INPUT_JSON_FILE, server, FrustumApp.Application, true);
                }
                else
                { 
                    FrustumApp.Application.serializer.ExportSolverJson(job.INPUT_JSON_FILE, server, FrustumApp.Application.optimizationSetup, true);
                }
                FrustumApp.Application.serializer.ExportLoggerConfigs(job);
                FrustumApp.Application.serializer.ExportRecipeJson(job.INPUT_RECIPE_FILE, FrTopologySolver.RECIPE_TEMPLATE, 7001);

                //launch optimization setup dialog
                mgrSetupOpt = new UISetupOptimization(FrustumApp.Application, FrustumApp, server, job);
                // The dialog receives the same server and job as the files written above. When it
                // leaves bRunOptimization false, the job is cleared, the license released and the
                // method returns without saving.
                mgrSetupOpt.Show();

                //end - no comfirmation; start
                if (!FrustumApp.Application.bRunOptimization)
                {
                    try
                    {
                        job.clear();
                    }
                    catch (Exception ex)
                    {}

                    if (licenseReserved)
                    {
                        theSession.LicenseManager.ReleaseAll(appID);
                        licenseReserved = false;
                    }

                    if (mgrSetupOpt != null)
                    {
                        mgrSetupOpt.Dispose();
                    }
                    mgrSetupOpt = null;
                    return MenuBar.MenuBarManager.CallbackStatus.Continue;
                }

                // Results are loaded only when the job reports eALLDONE and a result exists: they
                // are retrieved by tag, all result displays hidden, the topology result shown, and
                // the job cleared with errors from clear ignored.
                if (job.status == LannoLix.Core.Application.FrJob.FrJobStatus.eALLDONE)
                {
                    if (FrustumApp.Application.result != null)
                    { 
                        FrustumApp.RetrieveResultsByTags(FrustumApp.Application.result, job);
                        FrustumApp.HideAllResults();
                        FrustumApp.ShowResult(FrOptimizationResult.FR_TOPOPT_RESULT);
                        try
                        {
                            job.clear();
                        }
                        catch (Exception ex)
                        {}
                    }
                    
                    
                }

                // Reached only on the run path; every early return above skips this save.
                FrustumApp.Save(theSession.Parts.Work); 

            }
        }
        catch(UnauthorizedAccessException ex)
        {
            theUI.NXMessageBox.Show("Setup Optimization", NXOpen.NXMessageBox.DialogType.Information, "Please save the part before proceeding");
        }
        catch (Exception ex)
        {
            // Every other exception is shown with its full text; the finally block still runs.
            theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
        }
        finally
        {
            // Move work coordinate back to original position
            if (oldInvMat.Xx != 0 || oldInvMat.Xy != 0 || oldInvMat.Xz != 0 ||
                oldInvMat.Yx != 0 || oldInvMat.Yy != 0 || oldInvMat.Yz != 0 ||
                oldInvMat.Zx != 0 || oldInvMat.Zy != 0 || oldInvMat.Zz != 0)
            {
                // Restores the work coordinate system only when oldInvMat has a non-zero entry and
                // needCSReposition is set, so returns before ReorientCoordinateSystemToAbsolute
                // leave it alone. The license and dialog are released after it, covering every
                // path that did not release them already.
                if (needCSReposition == true)
                {
                    LannoLix.Core.Application.SiemensNXObjectMapper.ReorientCoordinateSystem(oldWCSPt, oldInvMat);
                }
            }

            if (licenseReserved)
            {
                theSession.LicenseManager.ReleaseAll(appID);
                licenseReserved = false;
            }
            if (mgrSetupOpt != null)
            {
                mgrSetupOpt.Dispose();
            }
            mgrSetupOpt = null;
        }
        

        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

    /// <summary>
    /// Requires a design space; otherwise the same Sync, Show, Save and dispose sequence as
    /// ManageLoadCasesCB, with the optimization features dialog.
    /// </summary>
    public static MenuBar.MenuBarManager.CallbackStatus ManageOptimizationFeaturesCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        UIManageOptimizationFeatures mgrOptFeatures = null;
        try
        {
            FrustumApp.Sync(theSession.Parts.Work); 
            if (FrustumApp.DesignSpace != null)
            {
                mgrOptFeatures = new UIManageOptimizationFeatures(FrustumApp.Application, string.Empty, string.Empty, FrustumApp.ObjectMapper, true, null,null);
                SiemensNXServer server = new SiemensNXServer(FrustumApp.ObjectMapper);

                mgrOptFeatures.Show();
                FrustumApp.Save(theSession.Parts.Work); 
            }
            else
            {
                theUI.NXMessageBox.Show("Frustum TopOpt", NXOpen.NXMessageBox.DialogType.Information, "No design space found.");
            }
        }
        catch (Exception ex)
        {
            theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
        }
        finally
        {
            if (mgrOptFeatures != null)
            {
                mgrOptFeatures.Dispose();
            }
            mgrOptFeatures = null;
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }
    
    public static MenuBar.MenuBarManager.CallbackStatus ManufacturingConstraintsCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        UIManufacturingConstraints mgrManuConstr = null;
        try
        {
            FrustumApp.Sync(theSession.Parts.Work); 
            // Opens the constraints dialog without checking for a design space, then saves.
            mgrManuConstr = new UIManufacturingConstraints(FrustumApp.Application, string.Empty, string.Empty);
            mgrManuConstr.Show();
            FrustumApp.Save(theSession.Parts.Work);  
        }
        catch (Exception ex)
        {
            theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
        }
        finally
        {
            if (mgrManuConstr != null)
            {
                mgrManuConstr.Dispose();
            }
            mgrManuConstr = null;
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

    public static MenuBar.MenuBarManager.CallbackStatus PartSymmetryCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        UIPartSymmetry symmetryDialog = null;
        try
        {
            FrustumApp.Sync(theSession.Parts.Work); 
            if (FrustumApp.DesignSpace != null)
            {
                // At most three symmetry planes: the dialog opens only while fewer than three
                // exist, so with two it can add the third; with three a warning is shown and
                // nothing is saved.
                if (FrustumApp.Application.DesignSpace.symmetry.Count < 3)
                {
                    symmetryDialog = new UIPartSymmetry(FrustumApp.Application);
                    symmetryDialog.Show();
                    FrustumApp.Save(theSession.Parts.Work); 
                }
                else
                {
                    theUI.NXMessageBox.Show("Part Symmetry", NXOpen.NXMessageBox.DialogType.Warning, "Can't add more than three symmetry planes.");
                }
            }
            else
            {
                theUI.NXMessageBox.Show("Frustum TopOpt", NXOpen.NXMessageBox.DialogType.Information, "No design space found.");
            }
        }
        catch (Exception ex)
        {
            theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
        }
        finally
        {
            if (symmetryDialog != null)
            {
                symmetryDialog.Dispose();
            }
            symmetryDialog = null;
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }
    
    /// <summary>
    /// Sync runs outside the try block, so an exception from Sync reaches NX instead of being
    /// shown here.
    /// </summary>
    public static MenuBar.MenuBarManager.CallbackStatus ShowResultCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        FrustumApp.Sync(theSession.Parts.Work); 
        try
        {
            // Shows the topology result with no DAMPER check, unlike the displacement, stress and
            // legend callbacks.
            FrustumApp.ShowResult(FrOptimizationResult.FR_TOPOPT_RESULT);
        }
        catch (Exception ex)
        {
            theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

    //ICC displacement
    public static MenuBar.MenuBarManager.CallbackStatus ShowMaxDispCB(MenuBar.MenuButtonEvent buttonEvent)
    { 
        // Sync and the optimization-type check run outside the try, so an exception from either
        // reaches NX rather than the message box.
        FrustumApp.Sync(theSession.Parts.Work);
        // The DAMPER optimization type has no displacement or stress results, so these result and
        // legend commands do nothing for it.
        if (FrustumApp.Application.OptimizationSetup.optimizationType != (int)FrOptimizationSetup.FrOptimizationType.DAMPER) {
            // The legend uses whatever getCurrentResultType reports after ShowResult, and the
            // finally block disposes it right after Show returns.
            UIFEALegend mgrFeaLegend = null;
            try
            {

                FrustumApp.ShowResult(FrOptimizationResult.FR_DISPLA_RESULT);

                string resultType = FrustumApp.getCurrentResultType();
                // The legend reads the value map by the current result type and assumes that key
                // exists whenever the map has any entries. A missing key throws, and the catch
                // shows the error.
                if (FrustumApp.getFEAValueMap().Count > 0)
                {
                    mgrFeaLegend = new UIFEALegend(resultType, FrustumApp.getFEAValueMap()[resultType]);
                    mgrFeaLegend.Show();
                }
            }
            catch (Exception ex)
            {
                theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
            }
            finally
            {
                if (mgrFeaLegend != null)
                {
                    mgrFeaLegend.Dispose();
                }
                mgrFeaLegend = null;
            }
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

    //ICC stress 
    public static MenuBar.MenuBarManager.CallbackStatus ShowMaxStressCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        FrustumApp.Sync(theSession.Parts.Work); 
        if (FrustumApp.Application.OptimizationSetup.optimizationType != (int)FrOptimizationSetup.FrOptimizationType.DAMPER) {
            UIFEALegend mgrFeaLegend = null;
            try
            {
                // Same flow as ShowMaxDispCB, with the stress result.
                FrustumApp.ShowResult(FrOptimizationResult.FR_STRESS_RESULT);
                String resultType = FrustumApp.getCurrentResultType();
                if (FrustumApp.getFEAValueMap().Count > 0)
                {
                    mgrFeaLegend = new UIFEALegend(resultType, FrustumApp.getFEAValueMap()[resultType]);
                    mgrFeaLegend.Show();
                }
            }
            catch (Exception ex)
            {
                theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
            }
            finally
            {
                if (mgrFeaLegend != null)
                {
                    mgrFeaLegend.Dispose();
                }
                mgrFeaLegend = null;
            }
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

    //ICC strain
    public static MenuBar.MenuBarManager.CallbackStatus ShowMaxStrainCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        FrustumApp.Sync(theSession.Parts.Work); 
        if (FrustumApp.Application.OptimizationSetup.optimizationType != (int)FrOptimizationSetup.FrOptimizationType.DAMPER) { 
            UIFEALegend mgrFeaLegend = null;
            try
            {
                // Shows FR_STRESS_RESULT, so it displays the same result and legend as
                // ShowMaxStressCB.
                FrustumApp.ShowResult(FrOptimizationResult.FR_STRESS_RESULT);
                String resultType = FrustumApp.getCurrentResultType();
                if (FrustumApp.getFEAValueMap().Count > 0)
                {
                    mgrFeaLegend = new UIFEALegend(resultType, FrustumApp.getFEAValueMap()[resultType]);
                    mgrFeaLegend.Show();
                }
            }
            catch (Exception ex)
            {
                theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
            }
            finally
            {
                if (mgrFeaLegend != null)
                {
                    mgrFeaLegend.Dispose();
                }
                mgrFeaLegend = null;
            }
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

    public static MenuBar.MenuBarManager.CallbackStatus ShowLegendCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        UIFEALegend mgrFeaLegend = null;
        FrustumApp.Sync(theSession.Parts.Work); 
        if (FrustumApp.Application.OptimizationSetup.optimizationType != (int)FrOptimizationSetup.FrOptimizationType.DAMPER) { 
            try
            {
                // Shows no result itself; it builds a legend for the result currently displayed
                // and does nothing while the topology result is current.
                if (FrustumApp.getCurrentResultType() != FrOptimizationResult.FR_TOPOPT_RESULT)
                {
                    String resultType = FrustumApp.getCurrentResultType();
                    if (FrustumApp.getFEAValueMap().Count > 0)
                    {
                        mgrFeaLegend = new UIFEALegend(resultType, FrustumApp.getFEAValueMap()[resultType]);
                        mgrFeaLegend.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                theUI.NXMessageBox.Show("Block Styler", NXOpen.NXMessageBox.DialogType.Error, ex.ToString());
            }
            finally
            {
                if (mgrFeaLegend != null)
                {
                    mgrFeaLegend.Dispose();
                }
                mgrFeaLegend = null;
            }
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

    public static MenuBar.MenuBarManager.CallbackStatus ShowHelpCB(MenuBar.MenuButtonEvent buttonEvent)
    {
        try
        {
            // Opens the help PDF from the folder holding this assembly through Process.Start; any
            // failure, such as a missing file, gives a fixed message instead of the exception
            // text.
            string path = Assembly.GetExecutingAssembly().Location;
            FileInfo fi = new FileInfo(path);
            Process.Start(Path.Combine(fi.DirectoryName, "Frustum TopOpt NX Help.pdf"));
        }
        catch (Exception ex)
        {
            theUI.NXMessageBox.Show("Topology Opt", NXOpen.NXMessageBox.DialogType.Information, "Help is unavailable, sorry!");
        }
        return MenuBar.MenuBarManager.CallbackStatus.Continue;
    }

	public static int ApplicationInit()
    {
        // Init, enter and exit only write a line to the NX log and return 0; they use theSession,
        // which Startup assigns before registering them.
        theSession.LogFile.WriteLine("LannoLix Init");
        return 0;
    }

    public static int ApplicationEnter()
    {
        theSession.LogFile.WriteLine("LannoLix Enter");
        return 0;
    }

    public static int ApplicationExit()
    {
        theSession.LogFile.WriteLine("LannoLix Exit");
        return 0;
    }

	public static int Startup()
    {
        int rc = 0;
        try
        {
            try
            {
                // A solver initialization failure is shown but does not stop startup; the menus
                // are still registered.
                FrTopologySolver.Initialize();
            }
            catch (Exception initError)
            {
                theUI.NXMessageBox.Show("TopOpt Check", NXOpen.NXMessageBox.DialogType.Information, initError.ToString());
            }

            if (theSession == null)
            {
                // Assigned only if null, so a second Startup call keeps the existing session.
                theSession = Session.GetSession();
            }

            // Registers the application under this name with the three lifecycle callbacks above.
            theUI.MenuBarManager.RegisterApplication("FRUSTUM_MVP_APP",
                                        new MenuBar.MenuBarManager.InitializeMenuApplication(ApplicationInit),
                                        new MenuBar.MenuBarManager.EnterMenuApplication(ApplicationEnter),
                                        new MenuBar.MenuBarManager.ExitMenuApplication(ApplicationExit),
                                        true, true, true);

            // Each action name is bound to one static callback; the menu definition must use the
            // same names for its buttons to reach these callbacks.
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Select_Optimization_Bodies", new MenuBar.MenuBarManager.ActionCallback(DesignSpaceCB));

            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Manage_Design_Constraints", new MenuBar.MenuBarManager.ActionCallback(ManufacturingConstraintsCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Part_Symmetry", new MenuBar.MenuBarManager.ActionCallback(PartSymmetryCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Manage_Optimization_Features", new MenuBar.MenuBarManager.ActionCallback(ManageOptimizationFeaturesCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Apply_Load_Cases", new MenuBar.MenuBarManager.ActionCallback(ManageLoadCasesCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Apply_Acceleration", new MenuBar.MenuBarManager.ActionCallback(ManageGlobalLoadsCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Setup_Optimization", new MenuBar.MenuBarManager.ActionCallback(SetupOptimizationCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Optimization_Result", new MenuBar.MenuBarManager.ActionCallback(ShowResultCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Optimization_DM", new MenuBar.MenuBarManager.ActionCallback(ShowMaxDispCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Optimization_SM", new MenuBar.MenuBarManager.ActionCallback(ShowMaxStressCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_Optimization_Legend", new MenuBar.MenuBarManager.ActionCallback(ShowLegendCB));
            theUI.MenuBarManager.AddMenuAction("FRUSTUM_MVP_APP_ACTION_TopOpt_Help", new MenuBar.MenuBarManager.ActionCallback(ShowHelpCB));

            // Runs last, so an NXException from registration skips it.
            FrJob.CleanUp(null);
            
        }
        catch (NXOpen.NXException ex)
        {
            // Exceptions other than NXException from the registration steps propagate to NX; rc is
            // 0 on every path that returns.
            int nErrorCode = ex.ErrorCode;
        }



        return rc;
    }

    public static int GetUnloadOption(string arg)
    {
        //Unloads the image when the NX session terminates
        return (int)Session.LibraryUnloadOption.AtTermination;
    }

    /// <summary>
    /// Set by Dispose.
    /// </summary>
    public static bool isDisposeCalled;

    /// <summary>
    /// The single state shared by all callbacks, created with the class; Sync loads it from the
    /// work part and Save writes it back, and it carries the design space, application data and
    /// object mapper the callbacks use.
    /// </summary>
    public static FrAppState FrustumApp = new FrAppState();
}
