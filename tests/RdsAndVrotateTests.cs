/*
 * Drives the VROTATE and RDS commands through an in-process Session and checks what they do to the
 * drawing. Each test builds block references, attaches RDS data with the Drawing helpers, and runs
 * a command with its prompt answers in order. It then reads the result back through RdsHandler,
 * the block transform, the implied selection or the printed output. The domain test instead starts
 * AcadHost.exe as a separate process. The CPRDS tests write CSV files to the desktop with Desktop
 * before the Session opens and dispose of them after it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static Acad_Tool.Tests.Drawing;

namespace Acad_Tool.Tests
{
    // Jobs of src/Main_Loader.cs: VROTATE and the RDS commands.
    public class RdsAndVrotateTests
    {
        [Fact]
        public void Vrotate_tilts_a_straight_conveyor_by_the_height_difference()
        {
            using (Session s = new Session())
            {
                ObjectId c = Conveyor(s.Database, "BB_STRAIGHT", "ConveyorModelStraight", 1000, new Point3d(0, 0, 0));
                // The answers follow the command's prompts in order: the block to tilt, then the
                // height difference of 100.
                s.Run("VROTATE", H(c), "100");
                Vector3d x = Get<BlockReference>(c).BlockTransform.CoordinateSystem3d.Xaxis;
                // The tilt shows as the Z component of the block's X axis, which must equal
                // 100/828 to six decimal places.
                Assert.Equal(100 / 828.0, x.Z, 6);

                // A height difference of 400 must be refused with the 20-degree message.
                string refused = s.Run("VROTATE", H(c), "400");
                Assert.Contains("Angle exceeds 20 deg", refused);
            }
        }

        [Fact]
        public void Vrotate_is_refused_outside_the_company_domain()
        {
            // The host executable is looked up in the folder of the assembly that holds Session.
            string exe = Path.Combine(Path.GetDirectoryName(typeof(Session).Assembly.Location), "AcadHost.exe");
            // unshare --uts gives the child its own host and domain names, so setting the domain
            // to other.example affects only the mono process started by exec and not the machine
            // running the tests.
            ProcessStartInfo psi = new ProcessStartInfo("unshare",
                "--uts sh -c \"domainname other.example && exec mono '" + exe + "'\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.WriteLine("VROTATE");
                // Closing standard input after the one command gives the host end-of-input.
                p.StandardInput.Close();
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Contains("Program Not Registered as TELRARO program.", output);
            }
        }

        [Fact]
        public void Rds_round_trip_and_level5_key()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(0, 0, 0));
                // The block starts with one level, which overwriteXrecord replaces with five; the
                // read-back shows no trace of the single seeded level beyond the matching A01.
                SetRds(a, Rds("1=A=01"));
                RdsXrecord written = Rds("1=A=01", "2=B=002", "3=C=003", "4=D=4", "5=E=5");
                RdsHandler.overwriteXrecord(a, written);
                RdsXrecord read = RdsHandler.parseRds(a, false);
                // The string joins each level's name and number in level order: A+01, B+002,
                // C+003, D+4 and E+5 give A01B002C003D4E5.
                Assert.Equal("A01B002C003D4E5", read.ToString());
                // Changing only level 5's number from 5 to 6 changes the string, so level 5 takes
                // part in the key.
                Assert.NotEqual(read.ToString(), Rds("1=A=01", "2=B=002", "3=C=003", "4=D=4", "5=E=6").ToString());
            }
        }

        [Fact]
        public void Cprdslist_prints_the_rds_xml()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(0, 0, 0));
                SetRds(a, Rds("1=AREA=01"));
                string output = s.Run("CPRDSLIST", H(a));
                // The printout is XML in which a level's name appears as a Name element.
                Assert.Contains("<Name>AREA</Name>", output);
            }
        }

        [Fact]
        public void Cprdscopy_copies_levels_one_and_two()
        {
            using (Session s = new Session())
            {
                ObjectId from = Insert(s.Database, "EL", new Point3d(0, 0, 0));
                ObjectId to = Insert(s.Database, "EL", new Point3d(500, 0, 0));
                SetRds(from, Rds("1=A=01", "2=B=002", "3=C=003"));
                SetRds(to, Rds("1=X=09", "3=Z=009"));
                // The source block is answered first, then the target.
                s.Run("CPRDSCOPY", H(from), H(to));
                // Levels 1 and 2 come from the source (A01, B002), while the target's level 3
                // (Z009) stays and its old level 1 (X09) is gone.
                Assert.Equal("A01B002Z009", RdsHandler.parseRds(to).ToString());
            }
        }

        [Fact]
        public void Cprdsplusn_adds_the_increment_to_level_three()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(0, 0, 0));
                ObjectId b = Insert(s.Database, "EL", new Point3d(500, 0, 0));
                SetRds(a, Rds("1=A=01", "2=B=002", "3=C=003"));
                SetRds(b, Rds("1=A=01", "2=B=002", "3=C=010"));
                // Both blocks are picked in one answer, an empty answer goes to the prompt before
                // the increment, and 5 is the increment.
                s.Run("CPRDSPLUSN", Hs(a, b), "", "5");
                // 003 + 5 gives 008 and 010 + 5 gives 015, keeping the three-digit zero padding.
                Assert.Equal("008", RdsHandler.parseRds(a).getLevel(3).value.value.Number);
                Assert.Equal("015", RdsHandler.parseRds(b).getLevel(3).value.value.Number);
            }
        }

        [Fact]
        public void Cprdswash_clears_the_levels()
        {
            using (Session s = new Session())
            {
                ObjectId a = Insert(s.Database, "EL", new Point3d(0, 0, 0));
                SetRds(a, Rds("1=A=01", "2=B=002"));
                s.Run("CPRDSWASH", H(a));
                Assert.Empty(RdsHandler.parseRds(a).XrecordLevels);
            }
        }

        [Fact]
        public void Cprds_writes_the_chosen_option_into_the_child()
        {
            // The CSV row gives CB_CHILD an options cell holding two entries joined by '/';
            // Desktop is created before the Session and disposed after it.
            using (Desktop desktop = new Desktop("T_CrisBagData.csv", "Name,Options\nCB_CHILD,+AB12-CD3/+EF1"))
            using (Session s = new Session())
            {
                ObjectId host = Insert(s.Database, "CB_HOST", new Point3d(0, 0, 0));
                ObjectId child = Insert(s.Database, "CB_CHILD", new Point3d(500, 0, 0));
                SetRds(host, Rds("1=A=01", "2=B=002", "3=C=003"));
                SetRds(child, Rds());
                // The chosen option +AB12-CD3 is the first of the two listed for CB_CHILD.
                s.Run("CPRDS", H(host), H(child), "+AB12-CD3");
                // The child gets the host's three levels followed by the option with its + and -
                // signs dropped: AB12CD3.
                Assert.Equal("A01B002C003AB12CD3", RdsHandler.parseRds(child).ToString());
            }
        }

        [Fact]
        public void Cprds_reports_a_child_missing_from_the_csv()
        {
            using (Desktop desktop = new Desktop("T_CrisBagData.csv", "Name,Options\nCB_OTHER,+AB12"))
            using (Session s = new Session())
            {
                ObjectId host = Insert(s.Database, "CB_HOST", new Point3d(0, 0, 0));
                ObjectId child = Insert(s.Database, "CB_CHILD", new Point3d(500, 0, 0));
                SetRds(child, Rds("1=X=01"));
                // Only the two blocks are answered here.
                string output = s.Run("CPRDS", H(host), H(child));
                Assert.Contains("crisbag data does not contain the child name", output);
                // The child's existing level X01 is left as it was.
                Assert.Equal("X01", RdsHandler.parseRds(child).ToString());
            }
        }

        [Fact]
        public void Cprdsfilter_selects_listed_blocks_with_short_rds()
        {
            // Both block names appear in the bag data, but rds_ignore.csv lists CB_B, which keeps
            // it out of the report.
            using (Desktop desktop = new Desktop("T_CrisBagData.csv", "Name,Options\nCB_A,+AB1\nCB_B,+AB1"))
            using (Desktop ignore = new Desktop("rds_ignore.csv", "Name\nCB_B"))
            using (Session s = new Session())
            {
                ObjectId shortRds = Insert(s.Database, "CB_A", new Point3d(0, 0, 0));
                ObjectId fullRds = Insert(s.Database, "CB_A", new Point3d(500, 0, 0));
                ObjectId ignored = Insert(s.Database, "CB_B", new Point3d(1000, 0, 0));
                SetRds(shortRds, Rds("1=A=01"));
                SetRds(fullRds, Rds("1=A=01", "2=B=002", "3=C=003", "4=D=4"));
                SetRds(ignored, Rds("1=A=01"));
                string output = s.Run("CPRDSFILTER");
                // CB_A is reported with a count of 1: only the one-level block counts, not the
                // four-level one.
                Assert.Matches(@"CB_A\s+1", output);
                Assert.DoesNotContain("CB_B", output);
                // The result is left as the implied selection, holding just the one-level CB_A
                // block.
                Assert.Equal(new[] { shortRds }, s.Document.Editor.SelectImplied().Value.GetObjectIds());
            }
        }
    }
}
