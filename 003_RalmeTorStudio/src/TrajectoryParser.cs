using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using RalmeTor.Core;
using RalmeTor.Robots;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;

namespace RalmeTor.Studio
{
	/// <summary>
	/// Parse a trajectory file (either `.xlsx` or `.csv`) containing a trajectory for one robot but only
	/// computes TCP positions and displays it.
	/// </summary>
	public class TrajectoryParser : MonoBehaviour
	{
		/* COMMON PART OF THE INTERFACE : use the API of TrajectoryParser
		 * 
		 */

		/// <summary> Errors codes returned by the parser </summary>
		public enum PARSE_ERROR
        {
			NONE,
			FILE_NOT_FOUND,
			FILE_ACCESS_DENIED,
			FILE_WRONG_EXCEL_EXTENSION,
			FILE_UNKNOWN_EXTENSION,
			UNKNOWN_ERROR
        }

		/// <summary> Get a user readable string describing the error </summary>
		/// <param name="value"> value returned by a parser's function </param>
		/// <returns> a string describing the error if any </returns>
		public static string GetErrorMessage(PARSE_ERROR value)
        {
			// NONE and any unlisted value yield an empty string.
			switch (value)
            {
				case PARSE_ERROR.FILE_NOT_FOUND:
					return "File not found";
				case PARSE_ERROR.FILE_ACCESS_DENIED:
					return "File cannot be opened (maybe it's opened in Excel?)";
				case PARSE_ERROR.FILE_WRONG_EXCEL_EXTENSION:
					return $"File cannot be opened. Try converting it to .xlmx";
				case PARSE_ERROR.FILE_UNKNOWN_EXTENSION:
					return $"File cannot be opened. Handled format: excel (.xslm), csv (.csv), recor (.txt)";
				case PARSE_ERROR.UNKNOWN_ERROR:
					return $"Unknown error.";
			}
			return "";
        }
		/// <summary> Summary of the content of the file (numSteps, duration, ...etc.)  </summary>
		/// <remarks>  This structure provides information on how to convert the data raw to meaningful units upon using
		/// <see cref="AngularPositionScale"/>, <see cref="AngularAccelerationScale"/> and <see cref="CartesianVelocityScale"/>.</remarks>
		[System.Serializable]
		public struct FileSummary
		{
			/// <summary> Number of lines, not counting the first line (headers, starting at 0) </summary>
			public int numSteps;
			/// <summary> Number of dofs </summary>
			public int numDofs;
			/// <summary> Last step time, in seconds </summary>
			/// <remarks> It should not include any unnoticeable time before the robot starts to move (if it starts moving at all) </remarks>
			public double duration;

			/// <summary> Starting index of the robot position values in a line </summary>
			public int positionStart;
			/// <summary> Starting index of the robot velocity values in a line </summary>
			public int velocityStart;
			/// <summary> Starting index of the robot acceleration values in a line </summary>
			public int accelerationStart;
			/// <summary> Starting index of the TCP position/orientation values in a line </summary>
			public int tcpStart;

			/// <summary> The unit of the file's angular positions </summary>
			public ANGULAR_POSITION_UNIT angularPositionUnit;
			/// <summary> The unit of the file's angular velocities </summary>
			public ANGULAR_VELOCITY_UNIT angularVelocityUnit;
			/// <summary> The unit of the file's angular accelerations </summary>
			public ANGULAR_ACCELERATION_UNIT angularAccelerationUnit;
			/// <summary> The unit of the file's cartesian positions </summary>
			public CARTESIAN_POSITION_UNIT positionUnit;
			/// <summary> The unit of the file's cartesian velocities </summary>
			public CARTESIAN_VELOCITY_UNIT velocityUnit;

			/// <summary> True if the file is a recor file </summary>
			public bool isRecor;
			/// <summary> True if the input file y axis is upwards, false if it's z upwards </summary>
			public bool inputIsYUp;

			/// <summary> Reset the structure to default values </summary>
			public void Reset()
			{
				numSteps = 0;
				numDofs = 0;
				duration = 0;
				// -1 marks a column block that is absent from the header.
				positionStart = -1;
				velocityStart = -1;
				accelerationStart = -1;
				tcpStart = -1;
				isRecor = false;
				inputIsYUp = false;

				// These units are kept when the header has no matching unit cell.
				angularPositionUnit = ANGULAR_POSITION_UNIT.DEGREE;
				angularVelocityUnit = ANGULAR_VELOCITY_UNIT.DEGREE_SECOND;
				angularAccelerationUnit = ANGULAR_ACCELERATION_UNIT.DEGREE_SECOND2;
				positionUnit = CARTESIAN_POSITION_UNIT.METER;
				velocityUnit = CARTESIAN_VELOCITY_UNIT.METER_SECOND;
			}
			/// <summary> Scale to convert a cartesian position to meters </summary>
			public float CartesianPositionScale => positionUnit == CARTESIAN_POSITION_UNIT.METER ? 1f : 0.001f;
			/// <summary> Scale to convert a cartesian velocity to meters/sec </summary>
			public float CartesianVelocityScale => velocityUnit == CARTESIAN_VELOCITY_UNIT.METER_SECOND ? 1f : 0.001f;
			/// <summary> Scale to convert an angular position to degrees </summary>
			public float AngularPositionScale => angularPositionUnit == ANGULAR_POSITION_UNIT.DEGREE ? 1f : Mathf.Rad2Deg;
			/// <summary> Scale to apply to an angular velocity </summary>
			public float AngularVelocityScale => angularVelocityUnit == ANGULAR_VELOCITY_UNIT.DEGREE_SECOND ? 1f : 6f;
			/// <summary> Scale to convert an angular acceleration to degree/sec2 </summary>
			public float AngularAccelerationScale => angularAccelerationUnit == ANGULAR_ACCELERATION_UNIT.DEGREE_SECOND2 ? 1f : Mathf.Rad2Deg;
		}

		/* FILE HEADER ANALYSIS
		 * ReadFileHeader is the same method for Excel and Csv files. It calls in either case ReadHeaderCell
		 */

		/// <summary> Read the cell defined by its value, to identify which column it refers to (modifies dof, index, summary) </summary>
		/// <param name="cellValue"> the actual header value of the cell </param>
		/// <param name="index"> the index of the cell in the line </param>
		/// <param name="dof"> the current number of dofs to increase accordingly </param>
		/// <param name="summary"> the current file summary to complement </param>
		private static void ReadHeaderCell(string cellValue, ref int index, ref int dof, ref FileSummary summary)
        {
			// Every cell starting with Command or Commande counts as one dof, so numDofs equals
			// the number of position columns. Their order must match the robot dof order.
			if (cellValue.StartsWith("Command.") || cellValue.StartsWith("Commande."))
            {
				// cell contains a robot dof position command
				if (cellValue.StartsWith("Command.1(") || cellValue.StartsWith("Commande.1("))
				{   // this is the first cell of the serie. It stores useful information about units
					// Only the first position cell records where the block starts and which unit
					// it uses. The following dofs are assumed to be contiguous.
					summary.positionStart = index;
					if (cellValue.Contains("(deg)"))
						summary.angularPositionUnit = ANGULAR_POSITION_UNIT.DEGREE;
					else if (cellValue.Contains("(rad)"))
						summary.angularPositionUnit = ANGULAR_POSITION_UNIT.RADIAN;
					else
                    {
						Debug.LogError("Unknown Angular position unit. Assuming degrees");
						summary.angularPositionUnit = ANGULAR_POSITION_UNIT.DEGREE;
					}
				}
				dof++;
			}
			else if (cellValue.StartsWith("Speed-Command.1(") || cellValue.StartsWith("Speed-Commande.1("))
				// first cell contains a robot dof angular speed command
			{
				summary.velocityStart = index;
				if (cellValue.Contains("(turn_mn)"))
					summary.angularVelocityUnit = ANGULAR_VELOCITY_UNIT.TURN_MINUTE;
				else if (cellValue.Contains("(deg_s)"))
					summary.angularVelocityUnit = ANGULAR_VELOCITY_UNIT.DEGREE_SECOND;
				else
                {
					Debug.LogError("Unknown Angular velocity unit. Assuming degree/second");
					summary.angularVelocityUnit = ANGULAR_VELOCITY_UNIT.DEGREE_SECOND;
				}
			}
			else if (cellValue.StartsWith("Accel-Command.1") || cellValue.StartsWith("Accel-Commande.1("))
				// first cell contains a robot dof angular acceleration command
            {
				summary.accelerationStart = index;
				if (cellValue.Contains("(rad_s2)"))
					summary.angularAccelerationUnit = ANGULAR_ACCELERATION_UNIT.RADIAN_SECOND2;
				else if (cellValue.Contains("(deg_s2)"))
					summary.angularAccelerationUnit = ANGULAR_ACCELERATION_UNIT.DEGREE_SECOND2;
				else
                {
					Debug.LogError("Unknown Angular acceleration unit. Assuming degree/second2");
					summary.angularAccelerationUnit = ANGULAR_ACCELERATION_UNIT.DEGREE_SECOND2;
				}
			}
			else if (cellValue.StartsWith("TCP-X"))
            {   // first cell that contains TCP information
				summary.tcpStart = index;
				if (cellValue.Contains("(mm)"))
					summary.positionUnit = CARTESIAN_POSITION_UNIT.MILLIMETER;
				else if (cellValue.Contains("(m)"))
					summary.positionUnit = CARTESIAN_POSITION_UNIT.METER;
				else
                {
					Debug.LogError("Unknown cartesian unit. Assuming meter");
					summary.positionUnit = CARTESIAN_POSITION_UNIT.METER;
				}
			}
			// The index advances for every cell, matched or not, so each start is an absolute
			// column index.
			index++;
		}

		/// <summary> Convert an Excel Vector3 into the workspace coordinate </summary>
		/// <param name="raw"> the converted vector position in the file's reference frame </param>
		/// <returns> the new vector3 in the Unity's world </returns>
		private Vector3 ToVector3(double[] raw)
		{
			// Files that are z-up get y and z swapped, to match Unity's y-up world.
			if (summary.inputIsYUp)
				return new Vector3((float)raw[0], (float)raw[1], (float)raw[2]);
			else
				return new Vector3((float)raw[0], (float)raw[2], (float)raw[1]);
		}

		/// <summary> Convert an Excel Vector6 into the workspace coordinate </summary>
		/// <param name="raw"> the converted vector position in the file's reference frame </param>
		/// <returns> the new vector6 in the Unity's world </returns>
		private double[] ToUnity(double[] raw)
		{	// This is not the proper way to convert the vector, but this is only displayed for information
			// Values pass through float, so they lose double precision.
			double[] converted = new double[raw.Length];
			converted[0] = (float)raw[0];
			if (summary.inputIsYUp)
			{
				converted[1] = (float)raw[1];
				converted[2] = (float)raw[2];
			}    
			else
			{
				converted[1] = (float)raw[2];
				converted[2] = (float)raw[1];
			}
			converted[3] = (float)raw[3];
			converted[4] = (float)raw[4];
			converted[5] = (float)raw[5];
			return converted;
		}

		/* INTERACTION WITH AN XdeRobotArticularTrajectoryPlayer. 
		 */

		/// <summary> the file's summary produced by DisplayTrajectory </summary>
		[ReadOnly]
		public FileSummary summary;

		/// <summary> All keypoints of the trajectory in file </summary>
		public List<RobotKeypoint> keypoints = new List<RobotKeypoint>();

		public string filename;
		public TrajectoryDisplayer displayer;
		public XdeRobotArticularTrajectoryPlayer player;

		/// <summary> Display the TCP trajectory of the keypoints </summary>
		public void DisplayTrajectory()
		{
			// Without a displayer nothing is drawn, but the keypoints are kept.
			if (displayer == null) return;
			displayer.data.Clear();
			foreach(RobotKeypoint keypoint in keypoints)
            {
				// Keypoints without at least x, y, z are skipped. Recor keypoints never set tcp,
				// so no line is drawn for them.
				if (keypoint.tcp == null || keypoint.tcp.Length < 3) continue;
				TrajectoryData.State state = new TrajectoryData.State();
				state.time = (float)keypoint.timing;
				state.position = ToVector3(keypoint.tcp);
				displayer.data.AddState(state);
            }
			displayer.UpdateTrajectoryLine();
		}

		/// <summary> This method reads the header of the filename file according to its extension. It stores information
		/// about its parsing in <see cref="summary"/>. </summary>
		public PARSE_ERROR ReadFileHeader()
        {
			// The extension comparison is case-sensitive, so ".XLSX" falls through to the
			// unknown-extension error.
			if (!File.Exists(filename))
				return PARSE_ERROR.FILE_NOT_FOUND;
			string extension = Path.GetExtension(filename);
			if (extension == ".xlsx")
			{
				return ExcelInternalParser.ReadFileHeader(filename, ref summary);
			}
			else if (extension == ".csv")
            {
				return CSVParser.ReadFileHeader(filename, ref summary);
			}
			else if (extension == ".txt")
			{
				return RecorParser.ReadFileHeader(filename, ref summary);
			}
			return PARSE_ERROR.FILE_UNKNOWN_EXTENSION;
        }

		/// <summary> This method reads the filename .xlsx file as an excel file. It stores information about its parsing
		/// in <see cref="summary"/>. It keeps decomposed informations about a robot's trajectory as a list of keypoints in the file.
		/// The properties, position, velocities and accelerations are stored </summary>
		public void ReadFileArticular()
        {
			if (!File.Exists(filename))
            {
				Debug.LogError("File does not exist");
				return;
            }
			// Chooses the reader from the extension. Each reader parses the header again before
			// reading the rows.
			string extension = Path.GetExtension(filename);
			if (extension == ".csv")
            {   
                // in this case the TCP is precomputed and can be read as a excel file
                CSVParser.ReadFileArticular(filename, ref summary, ref keypoints);
			}
			else if (extension == ".xlsx")
            {
                ExcelInternalParser.ReadFileArticular(filename, ref summary, ref keypoints);
            }
			else if (extension == ".txt")
			{
				RecorParser.ReadFileArticular(filename, ref summary, ref keypoints);
			}
			else
            {
				Debug.LogError(GetErrorMessage(PARSE_ERROR.FILE_UNKNOWN_EXTENSION));
				return;
            }

			// display trajectory (TCP)
			DisplayTrajectory();
		}

		/// <summary> Parse floating point value with all possible formats and invariant floating point </summary>
		/// <param name="str"> a data string </param>
		/// <returns> the parsed value or 0 if not a parseable string </returns>
		private static double Parse(string str)
        {
			double value;
			// TryParse leaves 0 in value on failure, so an unparsable field reads as 0 instead of
			// throwing. A comma is accepted as a decimal separator.
			double.TryParse(str.Replace(',', '.'), NumberStyles.Number,
				CultureInfo.InvariantCulture, out value);
			return value;
		}

		/// <summary> Send the trajectory of the parser to a trajectory player. Both should be attached
		/// </summary>
		/// <returns> True if everything went OK </returns>
		public bool SendToTrajectoryPlayer()
        {
			// Both a player and its controller are needed, since the robot chain is read from the
			// controller.
			if (this.player == null || this.player.controller == null)
				return false;
			int dofs = 0;
            List<bool> isPrismatics = new List<bool>();
			// Walks the chain of robots by following the first runtime connection of each one,
			// summing their dofs. The order of isPrismatics therefore follows body order across
			// the whole chain.
			for (XdeRobot robot = player.controller.robot; robot != null; robot = robot.semanticLayer?.runtimeConnections != null && robot.semanticLayer.runtimeConnections.Length > 0 ? 
				robot.semanticLayer.runtimeConnections[0].childRobot : null)
            {
				dofs += robot.NumDofs;
                foreach (XdeRobot.XdeRobotBody link in robot.robotBodies)
                {
                    XdeUnitJoint joint = link.body.GetComponent<XdeUnitJoint>();
                    if (joint != null)
                    {
                        // Only bodies with a joint add an entry, so index i of isPrismatics lines
                        // up with dof i of a keypoint.
                        isPrismatics.Add(joint as XdePrismaticJoint != null);
                    }
                }
            }
            // Non-recor files must match the robot dof count exactly. Player keypoints are only
            // replaced after that check passes.
            if (!summary.isRecor)
            {
                if (summary.numDofs != dofs)
                {
                    Debug.LogError($"The number of dofs in the excel file ({summary.numDofs}) and the number of dofs " +
                         $"of the robot ({dofs}) do not match");
                    return false;
                }
                bool[] isPrismaticArray = isPrismatics.ToArray();

                // override the player's keypoints
                player.keypoints.Clear();
                foreach (RobotKeypoint keypoint in keypoints)
                {
                    XdeRobotArticularTrajectoryPlayer.RobotKeypoint convKeypoint =
                        new XdeRobotArticularTrajectoryPlayer.RobotKeypoint()
                        {
                            timing = keypoint.timing,
                            positions = CopyWithCoeff(keypoint.positions, isPrismaticArray, summary.AngularPositionScale),
                            velocities = CopyWithCoeff(keypoint.velocities, isPrismaticArray, summary.AngularVelocityScale)
                        };
                    player.keypoints.Add(convKeypoint);
                }
            }
			else
            {
                // A recor file carries one value fewer than the robot chain has dofs. The missing
                // dof is rebuilt by CopyRecorWithCoeff.
                if (summary.numDofs != dofs - 1)
                {
                    Debug.LogError($"The number of dofs in the excel file ({summary.numDofs}) and the number of dofs " +
                         $"of the robot ({dofs}) do not match");
                    return false;
                }
                bool[] isPrismaticArray = isPrismatics.ToArray();
                player.keypoints.Clear();
				// find last robot
				bool end = false;
				XdeRobot robot = player.controller.robot;
				// Follows the connections to the last robot of the chain. The recor prismatic
				// value is applied to that robot.
				while (!end)
                { 
					if (robot.semanticLayer?.runtimeConnections != null && robot.semanticLayer.runtimeConnections.Length > 0)
						robot = robot.semanticLayer.runtimeConnections[0].childRobot;
					else end = true;
				}
				XdePrismaticJoint prismatic = null;
                foreach (XdeRobot.XdeRobotBody body in robot.robotBodies)
                {
                    // If several bodies carry a prismatic joint, the last one found is kept.
                    if (body.body?.GetComponent<XdePrismaticJoint>() != null)
                    {
						prismatic = body.body?.GetComponent<XdePrismaticJoint>();
                    }
                }

                foreach (RobotKeypoint keypoint in keypoints)
                {
                    XdeRobotArticularTrajectoryPlayer.RobotKeypoint convKeypoint =
                        new XdeRobotArticularTrajectoryPlayer.RobotKeypoint()
                        {
                            timing = keypoint.timing,
                            positions = CopyRecorWithCoeff(keypoint.positions, isPrismaticArray, summary.AngularPositionScale, prismatic),
                            velocities = CopyRecorWithCoeff(keypoint.velocities, isPrismaticArray, summary.AngularVelocityScale, prismatic)
                        };
                    player.keypoints.Add(convKeypoint);
                }
            }
			return true;
		}

		/// <summary>
		/// Copies a dof vector, applying the angular scale to revolute joints only. A null input
		/// yields null, so a file without velocities still produces a keypoint.
		/// </summary>
		private double[] CopyWithCoeff(double[] raw, bool[] isPrismatic, double coeff)
		{
			if (raw == null) return null;
			double[] converted = new double[raw.Length];
			for (int i = 0; i < raw.Length; i++)
				converted[i] = isPrismatic[i] ? raw[i] : raw[i] * coeff;
			return converted;
		}

		/// <summary>
		/// Builds a recor keypoint vector. The leading values are scaled like CopyWithCoeff, a zero
		/// is inserted, and the last value is turned into a prismatic joint position. The prismatic
		/// joint must not be null when raw is not null.
		/// </summary>
		private double[] CopyRecorWithCoeff(double[] raw, bool[] isPrismatic, double coeff, XdePrismaticJoint prismatic)
		{
			if (raw == null) return null;
			// The output has one slot more than the input, so a recor row with dofs-1 columns
			// fills every dof of the chained robots.
			double[] converted = new double[raw.Length + 1];
			for (int i = 0; i < raw.Length - 1; i++)
				converted[i] = isPrismatic[i] ? raw[i] : raw[i] * coeff;
			// The slot just before the prismatic value is forced to 0, whatever the recor row held
			// there.
			converted[raw.Length - 1] = 0;
			// Maps the last recor value onto the prismatic joint's range, reversed: 0 gives
			// maxValue and 1 gives minValue. For example, with min 0, max 0.05 and a raw value of
			// 0.25, the result is 0.0375. This value is not multiplied by coeff.
			converted[raw.Length] = Mathf.Lerp(
				prismatic.maxValue, prismatic.minValue,
				(float)raw[raw.Length - 1]);
			return converted;
		}

		/* RUNTIME DATA in EXCEL */

		/// <summary> Excel Angular unit </summary>
		public enum ANGULAR_POSITION_UNIT
        {
			DEGREE,
			RADIAN
        }
		/// <summary> Excel Angular unit </summary>
		public enum ANGULAR_VELOCITY_UNIT
        {
			DEGREE_SECOND,
			TURN_MINUTE
        }
		/// <summary> Excel Angular unit </summary>
		public enum ANGULAR_ACCELERATION_UNIT
        {
			DEGREE_SECOND2,
			RADIAN_SECOND2
        }
		/// <summary> Excel Cartesian Position unit </summary>
		public enum CARTESIAN_POSITION_UNIT
        {
			METER,
			MILLIMETER
        }
		/// <summary> Excel Cartesian Velocity unit </summary>
		public enum CARTESIAN_VELOCITY_UNIT
        {
			METER_SECOND,
			MILLIMETER_SECOND
        }

		/// <summary> A new keypoint in the file </summary>
		[Serializable]
		public struct RobotKeypoint
		{
			/// <summary> Time in seconds since the beginning </summary>
			public double timing;
			/// <summary> All Robot dofs positions. Unit: see <see cref="FileSummary.AngularPositionScale"/> </summary>
			public double[] positions;
			/// <summary> All Robot dofs velocities. Unit: see <see cref="FileSummary.AngularVelocityScale"/></summary>
			public double[] velocities;
			/// <summary> All Robot dofs accelerations. Unit: see <see cref="FileSummary.AngularAccelerationScale"/> </summary>
			public double[] acceleration;
			/// <summary> TCP's latest x, y, z, rx, ry, rz position </summary>
			/// <remarks> Unit: see <see cref="FileSummary.CartesianPositionScale"/> for location and <see cref="FileSummary.AngularPositionScale"/> for orientation</remarks>
			public double[] tcp;
		}

		/// <summary> Handles an articular xlsx file </summary>
		/// <threadsafety> This class does not support multithreading </threadsafety>
		/// https://github.com/dotnetcore/NPOI/wiki/How-to-iterate-over-rows-and-cells
		/// Handling articular
		private static class ExcelInternalParser
        {
			/// <summary> Fill in the provided summary with info </summary>
			/// <param name="filename"> name of the file to open </param>
			/// <param name="summary"> returned summary </param>
			/// <returns> error code or PARSE_ERROR.NONE </returns>
			public static PARSE_ERROR ReadFileHeader(string filename, ref FileSummary summary)
            {
                try
                {
                    summary.Reset();
                    IWorkbook workbook = new XSSFWorkbook(File.OpenRead(filename));
                    ISheet sheet = workbook.GetSheetAt(0);
                    IRow row = sheet.GetRow(0);
                    int cellIndex = 0;
                    summary.numDofs = 0;

                    // Header cells must hold text, since StringCellValue is read for each one.
                    foreach (ICell cell in row)
                    {
                        ReadHeaderCell(cell.StringCellValue, ref cellIndex, ref summary.numDofs, ref summary);
                    }

                    // LastRowNum is zero-based and row 0 is the header. With a trailer row at 101,
                    // LastRowNum is 101 and numSteps is 100, so the duration is read from row 100,
                    // the last data row.
                    summary.numSteps = sheet.LastRowNum - 1;
                    IRow lastRow = sheet.GetRow(summary.numSteps);
                    summary.duration = GetCellValue(lastRow, 0);
                    summary.inputIsYUp = false;
                    return PARSE_ERROR.NONE;
                }
                catch (ICSharpCode.SharpZipLib.Zip.ZipException)
                {   // pity but can occur: NPOI supports only .xlsx file created by excel
                    Debug.LogError($"Could not open {filename}. Try converting it to .xlmx");
					return PARSE_ERROR.FILE_WRONG_EXCEL_EXTENSION;
                }
                catch(System.IO.IOException e)
                {   // possibly when the file is already opened in excel
                    Debug.LogError(e);
                    // A sharing violation is recognized from the exception text only. Any other
                    // IOException is reported as unknown.
                    if (e.ToString().Contains("Sharing"))
                        return PARSE_ERROR.FILE_ACCESS_DENIED;
					return PARSE_ERROR.UNKNOWN_ERROR;
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    return PARSE_ERROR.UNKNOWN_ERROR;
                }
            }
			/// <summary> Fill in the provided keypoints list </summary>
			/// <param name="filename"> name of the file to open </param>
			/// <param name="summary"> parsed file summary </param>
			/// <param name="keypoints"> returned keypoints </param>
			public static void ReadFileArticular(string filename, ref FileSummary summary, ref List<RobotKeypoint> keypoints)
            {
				// The header is read again, which resets the summary before the rows are read.
				PARSE_ERROR error = ReadFileHeader(filename, ref summary);
				if (error != PARSE_ERROR.NONE)
					return;
				summary.isRecor = false;
				IEnumerator rows;
				IWorkbook workbook = new XSSFWorkbook(File.OpenRead(filename));
				ISheet sheet = workbook.GetSheetAt(0);
                rows = sheet.GetRowEnumerator();
                keypoints.Clear();
                rows.MoveNext();	// skip header
                while(rows.MoveNext())
                {
                    RobotKeypoint keypoint = new RobotKeypoint();
                    IRow row = (IRow)rows.Current;
					// Reading stops at the export trailer row, written in English or French, so
					// the trailer is never parsed as numbers.
					if (row.GetCell(0).CellType == CellType.String &&
                        (row.GetCell(0).StringCellValue == "End of export" ||
                         row.GetCell(0).StringCellValue == "Fin de l'exportation"))
						break;	// done

                    // Column 0 always holds the time in seconds.
                    keypoint.timing = GetCellValue(row, 0);
                    var positions = new List<double>();
                    for (int i = 0; i < summary.numDofs; i++)
                        positions.Add(GetCellValue(row, summary.positionStart + i));
                    keypoint.positions = positions.ToArray();
                    // A start of 0 would be the time column, and Reset sets -1 for absent columns,
                    // so only a positive index means the column exists.
                    if (summary.velocityStart > 0)
                    {
                        var velocities = new List<double>();
                        for (int i = 0; i < summary.numDofs; i++)
                            velocities.Add(GetCellValue(row, summary.velocityStart + i));
                        keypoint.velocities = velocities.ToArray();
                    }
                    if (summary.tcpStart > 0)
                    {
                        var tcpPosition = new List<double>();
                        for (int i = 0; i < 3; i++)
                            tcpPosition.Add(GetCellValue(row, summary.tcpStart + i) * summary.CartesianPositionScale);
                        for (int i = 3; i < 6; i++)
                            tcpPosition.Add(GetCellValue(row, summary.tcpStart + i) * summary.AngularPositionScale);

                        keypoint.tcp = tcpPosition.ToArray();
                    }
                    keypoints.Add(keypoint);
                }
            }
			/// <summary> Read a cell </summary>
			/// <param name="row"> the current row </param>
			/// <param name="index"> the current column index </param>
			/// <returns> the numeric value of the cell </returns>
			private static double GetCellValue(IRow row, int index)
            {
                // A non-numeric cell is parsed as text with the current culture and throws if it
                // is not a number. The exception escapes ReadFileArticular.
                if (row.GetCell(index).CellType != CellType.Numeric)
                    return double.Parse(row.GetCell(index).StringCellValue);
                else
                    return row.GetCell(index).NumericCellValue;
            }
		}

		/// <summary> Handles a CSV format referencial trajectory flie </summary>
		private class CSVParser
        {
			/// <summary> Fill in the provided summary with info </summary>
			/// <param name="filename"> name of the file to open </param>
			/// <param name="summary"> returned summary </param>
			/// <returns> error code or PARSE_ERROR.NONE </returns>
			public static PARSE_ERROR ReadFileHeader(string filename, ref FileSummary summary)
            {
				try
				{
					if (!File.Exists(filename))
						return PARSE_ERROR.FILE_NOT_FOUND;	// file does not exist
					summary.Reset();
					// Turning every newline into a carriage return splits CRLF, LF and CR files
					// alike. Removing empty entries keeps CRLF from creating blank lines.
					string[] lines = File.ReadAllText(filename).Replace('\n', '\r').Split(new char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
					int numLines = lines.Length;

					// Header fields are split on commas, so values in this format cannot use a
					// comma as a decimal separator.
					string[] values = lines[0].Split(',');
					int cellIndex = 0;
					summary.numDofs = 0;

					foreach (string value in values)
					{
						ReadHeaderCell(value, ref cellIndex, ref summary.numDofs, ref summary);
					}
					// Because empty lines were removed, lines[numSteps] is the last non-empty
					// line. Its first field is the final time.
					summary.numSteps = numLines - 1;
					string lastLine = lines[summary.numSteps];
					values = lastLine.Split(',');
					summary.duration = Parse(values[0]);
					summary.inputIsYUp = false;
					return PARSE_ERROR.NONE;
				}
				catch (IOException e)
				{   // possibly when the file is already opened in excel
					Debug.LogError(e);
					if (e.ToString().Contains("Sharing"))
						return PARSE_ERROR.FILE_ACCESS_DENIED;
					return PARSE_ERROR.UNKNOWN_ERROR;
				}
				catch (Exception e)
				{
					Debug.LogError(e);
					return PARSE_ERROR.UNKNOWN_ERROR;
				}
			}
			/// <summary> Fill in the provided keypoints list </summary>
			/// <param name="filename"> name of the file to open </param>
			/// <param name="summary"> parsed file summary </param>
			/// <param name="keypoints"> returned keypoints </param>
			public static void ReadFileArticular(string filename, ref FileSummary summary, ref List<RobotKeypoint> keypoints)
            {
				PARSE_ERROR error = ReadFileHeader(filename, ref summary);
				if (error != PARSE_ERROR.NONE)
					return;
				summary.isRecor = false;
				string[] lines = File.ReadAllText(filename).Replace('\n', '\r').Split(new char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
				keypoints.Clear();
				for (int l = 1; l < lines.Length; l++)
				{
					if (!string.IsNullOrWhiteSpace(lines[l]))
					{
						RobotKeypoint keypoint = new RobotKeypoint();
						string[] values = lines[l].Split(',');
						keypoint.timing = Parse(values[0]);
						var positions = new List<double>();
						for (int i = 0; i < summary.numDofs; i++)
							positions.Add(Parse(values[summary.positionStart + i]));
						keypoint.positions = positions.ToArray();
						if (summary.velocityStart > 0)
						{
							var velocities = new List<double>();
							for (int i = 0; i < summary.numDofs; i++)
								velocities.Add(Parse(values[summary.velocityStart + i]));
							keypoint.velocities = velocities.ToArray();
						}
						if (summary.tcpStart > 0)
						{
							var tcpPosition = new List<double>();
							for (int i = 0; i < 3; i++)
								tcpPosition.Add(Parse(values[summary.tcpStart + i]) * summary.CartesianPositionScale);
							for (int i = 3; i < 6; i++)
								tcpPosition.Add(Parse(values[summary.tcpStart + i]) * summary.AngularPositionScale);

							keypoint.tcp = tcpPosition.ToArray();
						}
						keypoints.Add(keypoint);
					}
				}
			}
		}

		/// <summary> Handles a Recor format referencial trajectory flie </summary>
		private class RecorParser
		{

			/// <summary> Fill in the provided summary with info </summary>
			/// <param name="filename"> name of the file to open </param>
			/// <param name="summary"> returned summary </param>
			/// <returns> error code or PARSE_ERROR.NONE </returns>
			public static PARSE_ERROR ReadFileHeader(string filename, ref FileSummary summary)
			{
				// Discards the line index and step, which only ReadFileArticular needs.
				return ReadFileHeader(filename, ref summary, out var _, out var _);
			}
			/// <summary> Fills in the summary structure, lineIndex, step. Reads the recor header </summary>
			/// We need a second method to keep track of those variables without having to read the
			/// file all over again. Kind of hacky.
			public static PARSE_ERROR ReadFileHeader(string filename, ref FileSummary summary, out int lineIndex, out double step)
            {
				lineIndex = 0; step = 0;
				try
				{
					if (!File.Exists(filename))
						return PARSE_ERROR.FILE_NOT_FOUND;  // file does not exist
					summary.Reset();
					summary.isRecor = true;
					string[] lines = File.ReadAllText(filename).Replace('\n', '\r').Split(new char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
					int numLines = lines.Length;

					// skip irrelevant strings
					while (string.IsNullOrWhiteSpace(lines[lineIndex]) && lineIndex < numLines)
						lineIndex++;
					string[] values = lines[lineIndex].Split(' ');
					// find out the number of points
					for (int i = 0; i < values.Length; i++)
						if (!string.IsNullOrWhiteSpace(values[i]) && values[i] != "nombre_de_points")
						{
							// Every non-blank token other than the label is parsed as the point
							// count and advances lineIndex. The line is expected to hold one
							// number.
							Int32.TryParse(values[i], NumberStyles.Number,
								CultureInfo.InvariantCulture, out summary.numSteps);
							lineIndex++;
						}
					// skip irrelevant strings
					while (string.IsNullOrWhiteSpace(lines[lineIndex]) && lineIndex < numLines)
						lineIndex++;
					values = lines[lineIndex].Split(' ');
					// find out the duration
					for (int i = 0; i < values.Length; i++)
						if (!string.IsNullOrWhiteSpace(values[i]) && values[i] != "nombre_de_points")
						{
							step = Parse(values[i]);
							// The recor file stores a fixed time step. The duration is the step
							// times the point count, for example 0.004 s times 500 points giving 2
							// s.
							summary.duration = step * summary.numSteps;
							lineIndex++;
						}
					// skip irrelevant strings
					lineIndex++;

					// find out the number of dofs
					values = lines[lineIndex].Split(' ');
					// The dof count is the number of non-blank tokens on the first data line.
					summary.numDofs = 0;
					for (int i = 0; i < values.Length; i++)
						if (!string.IsNullOrWhiteSpace(values[i]))
							summary.numDofs++;


					// Recor positions are in radians, so AngularPositionScale later converts them
					// to degrees.
					summary.angularPositionUnit = ANGULAR_POSITION_UNIT.RADIAN;
					summary.positionStart = 0;
					// Recor files have no velocity column, so velocities stay null and the
					// velocity block below never runs.
					summary.velocityStart = -1;
					summary.accelerationStart = -1;
					summary.inputIsYUp = false;
					return PARSE_ERROR.NONE;
				}
				catch (IOException e)
				{   // possibly when the file is already opened in excel
					Debug.LogError(e);
					if (e.ToString().Contains("Sharing"))
						return PARSE_ERROR.FILE_ACCESS_DENIED;
					return PARSE_ERROR.UNKNOWN_ERROR;
				}
				catch (Exception e)
				{
					Debug.LogError(e);
					return PARSE_ERROR.UNKNOWN_ERROR;
				}
			}
			/// <summary> Fill in the provided keypoints list </summary>
			/// <param name="filename"> name of the file to open </param>
			/// <param name="summary"> parsed file summary </param>
			/// <param name="keypoints"> returned keypoints </param>
			public static void ReadFileArticular(string filename, ref FileSummary summary, ref List<RobotKeypoint> keypoints)
			{
				// The overload with out values is used so the data start and step are known
				// without parsing the header twice.
				PARSE_ERROR error = ReadFileHeader(filename, ref summary, out int lineIndex, out double step);
				if (error != PARSE_ERROR.NONE)
					return;
				string[] lines = File.ReadAllText(filename).Replace('\n', '\r').Split(new char[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
				keypoints.Clear();
				// lines start here
				for (int l = lineIndex+1; l < lines.Length; l++)
				{
					if (!string.IsNullOrWhiteSpace(lines[l]))
					{
						RobotKeypoint keypoint = new RobotKeypoint();
						// Time comes from the line offset, not from the file. With a step of
						// 0.004, the third data line gets 0.008 s.
						keypoint.timing = (l - (lineIndex + 1)) * step;
						string[] values = lines[l].Split(' ');
						var positions = new List<double>();
						foreach(string value in values)
                        {
							// Multiple spaces yield empty tokens, which are skipped. Every other
							// token becomes a position value.
							if (!string.IsNullOrEmpty(value))
								positions.Add(Parse(value));
						}
						keypoint.positions = positions.ToArray();
						if (summary.velocityStart > 0)
						{
							var velocities = new List<double>();
							for (int i = 0; i < summary.numDofs; i++)
								velocities.Add(Parse(values[summary.velocityStart + i]));
							keypoint.velocities = velocities.ToArray();
						}
						if (summary.tcpStart > 0)
						{
							var tcpPosition = new List<double>();
							for (int i = 0; i < 3; i++)
								tcpPosition.Add(Parse(values[summary.tcpStart + i]) * summary.CartesianPositionScale);
							for (int i = 3; i < 6; i++)
								tcpPosition.Add(Parse(values[summary.tcpStart + i]) * summary.AngularPositionScale);

							keypoint.tcp = tcpPosition.ToArray();
						}
						keypoints.Add(keypoint);
					}
				}
			}
		}
	}
}
