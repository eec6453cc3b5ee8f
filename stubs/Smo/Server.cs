// Stand-in for SQL Server Management Objects (SMO) and the SQL Server they manage, since no SQL Server
// runs here. A server's Agent jobs are read from the file <server name>.xml in the folder named by the
// environment variable SMO_STANDIN_SERVERS; a server with no such file cannot be reached.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SqlServer.Management.Smo
{
    public class Server
    {
        private ServerInformation information;
        private JobServer jobServer;

        public Server(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public ServerInformation Information
        {
            get
            {
                Connect();
                return information;
            }
        }

        public JobServer JobServer
        {
            get
            {
                Connect();
                return jobServer;
            }
        }

        public override string ToString()
        {
            return Name;
        }

        // The server is only read on first use, as a real server is only logged in to then.
        private void Connect()
        {
            if (jobServer != null)
            {
                return;
            }
            string file = System.IO.Path.Combine(Environment.GetEnvironmentVariable("SMO_STANDIN_SERVERS") ?? "", Name + ".xml");
            if (System.IO.File.Exists(file) == false)
            {
                throw new InvalidOperationException("Failed to connect to server " + Name + ".");
            }
            XElement root = XDocument.Load(file).Root;
            information = new ServerInformation((string)root.Attribute("version"));
            jobServer = new JobServer(root.Elements("job").Select(job => new Job(job, Name)).ToList());
        }
    }

    public class ServerInformation
    {
        public ServerInformation(string versionString)
        {
            VersionString = versionString;
        }

        public string VersionString { get; private set; }
    }

    public class JobServer
    {
        public JobServer(System.Collections.Generic.IList<Job> jobs)
        {
            Jobs = new ReadOnlyCollection<Job>(jobs);
        }

        public ReadOnlyCollection<Job> Jobs { get; private set; }
    }

    public class Job
    {
        private readonly XElement definition;
        private readonly string serverName;

        public Job(XElement definition, string serverName)
        {
            this.definition = definition;
            this.serverName = serverName;
        }

        public string Name
        {
            get { return (string)definition.Attribute("name"); }
        }

        // One T-SQL batch per entry: the job, each of its steps in order, and its target server.
        public StringCollection Script()
        {
            StringCollection script = new StringCollection();
            script.Add("EXEC msdb.dbo.sp_add_job @job_name = " + Literal(Name)
                + ", @description = " + Literal((string)definition.Attribute("description"))
                + ", @enabled = " + (int)definition.Attribute("enabled")
                + ", @category_name = " + Literal((string)definition.Attribute("category"))
                + ", @owner_login_name = " + Literal((string)definition.Attribute("owner")));
            int stepId = 0;
            foreach (XElement step in definition.Elements("step"))
            {
                stepId = stepId + 1;
                script.Add("EXEC msdb.dbo.sp_add_jobstep @job_name = " + Literal(Name)
                    + ", @step_name = " + Literal((string)step.Attribute("name"))
                    + ", @step_id = " + stepId
                    + ", @subsystem = " + Literal((string)step.Attribute("subsystem"))
                    + ", @database_name = " + Literal((string)step.Attribute("database"))
                    + ", @command = " + Literal(step.Value));
            }
            script.Add("EXEC msdb.dbo.sp_add_jobserver @job_name = " + Literal(Name) + ", @server_name = " + Literal(serverName));
            return script;
        }

        private static string Literal(string value)
        {
            return value == null ? "NULL" : "N'" + value.Replace("'", "''") + "'";
        }
    }
}
